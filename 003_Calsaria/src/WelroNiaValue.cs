using System;
using System.Text;

namespace Calsaria
{
    /// <summary>
    /// Class for passing a value(s) from a communication port to an application.
    /// </summary>
    public class WelroNiaValue
    {
        /// <summary>
        /// Name of the port where the value has arrived.
        /// </summary>
        public string cPortName;

        /// <summary>
        /// Index of the port where the value has arrived.
        /// </summary>
        public Int32 nPortIndex;

        /// <summary>
        /// Name of the sender device.
        /// </summary>
        public string cDeviceName;

        /// <summary>
        /// Index of the sender device.
        /// </summary>
        public Int32 nDeviceIndex;

        /// <summary>
        /// Device/port status. Non-zero value indicates an error.
        /// </summary>
        public Int32 nStatus;

        /// <summary>
        /// Message sequence number.
        /// </summary>
        public Int32 nSeqNr;

        /// <summary>
        /// Measured value.
        /// </summary>
        public double nValue;

        /// <summary>
        /// Eg. unix time stamp, in 10^-7 s resolution.
        /// </summary>
        public Int64 nDateTime1;

        /// <summary>
        /// Additional (optional) time stamp data.
        /// </summary>
        public Int64 nDateTime2;       

        /// <summary>
        /// Default constructor.
        /// </summary>
        public WelroNiaValue()
        {
            // Sequence, value and time stamps keep their default of zero. Status 0 means no error.
            nPortIndex   = 0;
            cPortName    = null;
            nDeviceIndex = 0;
            cDeviceName  = null;
            nStatus      = 0;
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        public WelroNiaValue(WelroNiaValue cValue)
        {
            // Every field is copied, so a field added to the class must also be copied here or
            // copies will lose it. A null argument throws NullReferenceException. The name strings
            // are shared, which is harmless because .NET strings are immutable.
            nPortIndex  = cValue.nPortIndex;
            cPortName   = cValue.cPortName;
            nDeviceIndex= cValue.nDeviceIndex;
            cDeviceName = cValue.cDeviceName;

            nStatus    = cValue.nStatus;
            nSeqNr     = cValue.nSeqNr;
            nValue     = cValue.nValue;
            nDateTime1 = cValue.nDateTime1;
            nDateTime2 = cValue.nDateTime2;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public WelroNiaValue(
			Int32 nStatus,
			Int32 nSeqNr,
			double nValue, 
			Int64 nDateTime1, 
			Int64 nDateTime2)
        {
            // Port and device stay at index 0 and a null name, for callers that have only the
            // reading.
            nPortIndex   = 0;
            cPortName    = null;
            nDeviceIndex = 0;
            cDeviceName  = null;

            this.nStatus = nStatus;
            this.nSeqNr = nSeqNr;
            this.nValue = nValue;
            this.nDateTime1 = nDateTime1;
            this.nDateTime2 = nDateTime2;            
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public WelroNiaValue(
			Int32  nPortIndex, 
			Int32  nDeviceIndex,
			Int32  nStatus,
			Int32  nSeqNr,
			double nValue, 
			Int64  nDateTime1, 
			Int64  nDateTime2)
        {
            // The names stay null; a caller that needs them sets them afterwards.
            this.nPortIndex   = nPortIndex;
            cPortName         = null;
            this.nDeviceIndex = nDeviceIndex;
            cDeviceName       = null;

            this.nStatus    = nStatus;
            this.nSeqNr     = nSeqNr;
            this.nValue     = nValue;
            this.nDateTime1 = nDateTime1;
            this.nDateTime2 = nDateTime2;            
        }        

        /// <summary>
        /// Destructor
        /// </summary>
        ~WelroNiaValue()
        {   
        }

        /// <summary>
        /// String representation of a data value.
        /// </summary>
        public override string ToString()
        {
            StringBuilder pcBuf = new StringBuilder();

            // A null device name appends nothing, giving "[dev=:sta=...". Port name and indexes
            // are not part of the text.
            pcBuf.Append("[dev="); pcBuf.Append(cDeviceName);
            pcBuf.Append(":sta="); pcBuf.Append(nStatus.ToString());
            pcBuf.Append(":seq="); pcBuf.Append(nSeqNr.ToString());
            pcBuf.Append(":t1=");  pcBuf.Append(nDateTime1.ToString());
            pcBuf.Append(":t2=");  pcBuf.Append(nDateTime2.ToString());
            // Formatted with the current culture, so 1.5 may appear as "1,5". Device "A", status
            // 0, sequence 7, stamps 100 and 0, value 1.5 gives
            // "[dev=A:sta=0:seq=7:t1=100:t2=0:val=1.5]" where the separator is a dot.
            pcBuf.Append(":val="); pcBuf.Append(nValue.ToString());
            pcBuf.Append("]");

            return pcBuf.ToString();
        }
        
    }
}
