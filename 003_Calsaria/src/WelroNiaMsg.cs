using System;

namespace Calsaria
{
    /// <summary>
    /// Message from a WelroNia device
    /// </summary>
    class WelroNiaMsg
    {
        /// <summary>Type of the device</summary>
        public WelroNiaDeviceType eDeviceType;
        /// <summary>Flag for legacy bus (no RS services)</summary>
        public bool fLocalLegacy;
        /// <summary>Message number</summary>
        public int nMsgNr;
        /// <summary>Data source value</summary>
        public int nMsgSrc;
        /// <summary>Value of local item that send this message</summary>
        public int nExtData;
        /// <summary>Message info field</summary>
        public int nMsgInfo;
        /// <summary>RS485 bus address</summary>
        public int nRS485Address;
        /// <summary>Base address of WelroNia device sending this message</summary>
        public int nSubAddress;
        /// <summary>Operation value</summary>
        public int nOpcode;
        /// <summary>Output data value</summary>
        public int nOutputData;
        /// <summary>Input data value</summary>
        public int nInputData;
        /// <summary>Second input data value</summary>
        public int nInputData2;

        // Only used for checksum verification
        public byte[] aReceivedNibbleData;
        public UInt32 nReceivedKey0;
        public UInt32 nReceivedKey1;
        public UInt32 nReceivedKey2;
        public UInt32 nReceivedKey3;
        public UInt32 nCalculatedKey0;
        public UInt32 nCalculatedKey1;
      
        /// <summary>Create message</summary>
        public WelroNiaMsg() 
        {
        }

        /// <summary>Create message from another message</summary>
        /// <param name="cWelroNiaMsg">Message</param>
        public WelroNiaMsg(WelroNiaMsg cWelroNiaMsg)
        {
            // Fields are copied one by one; a field added to this class stays at its default in
            // copies unless it is added here. A null source message throws NullReferenceException
            // at this line.
            this.eDeviceType = cWelroNiaMsg.eDeviceType;
            this.fLocalLegacy = cWelroNiaMsg.fLocalLegacy;
            this.nMsgNr = cWelroNiaMsg.nMsgNr;
            this.nMsgSrc = cWelroNiaMsg.nMsgSrc;
            this.nExtData = cWelroNiaMsg.nExtData;
            this.nMsgInfo = cWelroNiaMsg.nMsgInfo;
            this.nRS485Address = cWelroNiaMsg.nRS485Address;
            this.nSubAddress = cWelroNiaMsg.nSubAddress;
            this.nOpcode = cWelroNiaMsg.nOpcode;
            this.nOutputData = cWelroNiaMsg.nOutputData;
            this.nInputData = cWelroNiaMsg.nInputData;
            this.nInputData2 = cWelroNiaMsg.nInputData2;
            // The copy never shares the raw nibble array, and the received and calculated keys are
            // not copied, so they stay 0. A copied message therefore cannot be used for checksum
            // verification.
            this.aReceivedNibbleData = null;   
        }

        ~WelroNiaMsg()
        {
        }
    }
}
