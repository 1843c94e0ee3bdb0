using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Calsaria;
using System.Runtime.InteropServices;

namespace WBAPI
{
	[Guid("BC7FA145-77CC-4bff-AF6D-86A78FBF1BF5")]
	public interface IWelroNiaAPI
	{
		//standard API
		///<summary>
		///	Initializes API for tracing and simulation
		///</summary>
		bool Initialize(bool withTrace, bool simulate);
		///<summary>
		///	Terminates API
		///</summary>
		bool Terminate();
		///<summary>
		///	Returns a '$' delimited list of the ports installed
		///</summary>
		string ListPorts();
		///<summary>
		///	Selects '$' delimited list of the ports installed
		///</summary>
		bool SelectPorts(string ports);
		///<summary>
		///	Returns a '$' delimited list of the ports currently connected
		///</summary>
		string ConnectedPorts();
		///<summary>
		///	Returns '$' delimited list of detected devices filtered by 'filter' string
		///	'listAll' true  : lists all the devices on the bus, <code>false</code>only the ones that are detect afresh
		///	'configChange' true : find the config change, lists all the devices on the bus, <code>false</code>only the ones that are detect afresh
		///					has more importance than the 'listAll' flag
		///	'extendedFormat' true : forms a comma delimited string with device name , prod serial number and entry creation instant
		///							comma delimited number, (non zero for edge entry and zero for level entry) a free text and 3 comma delimited numbers
		///	Note: devices are identified using product type, production serial number or entry instant and entry contents
		///	device name in the returned string are always the product type followed by the production serial number 
		///</summary>
		string ListDevices(string filter, bool listAll, bool configChanged, bool extendedFormat);
		///<summary>
		///	Selects the list of devices with product type followed by the production serial number delimited by '$' to monitor or control
		///	Selection remains till application intervenes using deselect or terminate devices
		///</summary>
		bool SelectDevices(string deviceNames);
		///<summary>
		///	Connects the selected devices
		///	Return:
		///		'string', returns a '$' delimited list of connected devices led by their count
		///</summary>
		string ConnectDevices();
		///<summary>
		///	Disconnects the selected devices
		///	Return:
		///		'bool', true on success, else false
		///</summary>
		bool DisconnectDevices();

		//extended API

		///<summary>
		///	Starts automatic sampling of user selected entities from the monitored devices
		///	Note: Entities are identified using entity names, each 'value name'
		///	samplingTimeSpan and memoryTime are given in milliseconds
		///</summary>
		bool StartSampling(string valueNames, int samplingTimeSpan, int memoryTime);
		///<summary>
		///	Stops sampling of values from monitored devices
		///</summary>
		bool StopSampling();
		///<summary>
		///	Reads the values stored in memory as series of sample points over a period of time 
		///	delimited by two instants.
		///	device name in the returned string are always the product type followed by the production serial number 
		///</summary>
		string ReadSampledDisplayAngle(string deviceNames, long t1, long t2, int timeSpan);
		///<summary>
		///	Reads current ZERO offset value from the device
		///</summary>
		string ReadAbsZeroOffset(string deviceNames);
		///<summary>
		///	Writes ZERO offset values to the device
		///</summary>
		bool WriteAbsZeroOffset(string values);
		///<summary>
		///	Returns the external keys pressed status customized in the application provided by user
		///</summary>
		bool ReadKeyStatus(int userState);
		void SetTrace(bool flag);
	}
	///<Summary>
	///	API Interface to higher level application
	///	Only strings in form of '$' delimited values for 'Value Names', 
	/// 'List of Device Names', time specifications are exchanged with applications
	///</Summary>
	[Guid("AF762C08-FA20-447e-BA30-2F3DDA4AD479")]
	public class WelroNiaAPI : IWelroNiaAPI, IDisposable
	{
		#region IDisposable Members

		public void Dispose()
		{
			// Disposing runs the same blocking shutdown as Terminate.
			Terminate();
		}

		#endregion

		#region Private Data Member(s)
		private Calsaria.IFWelroNia WB;
		private bool m_traceOn = false;
		private bool m_simulate = false;
		#endregion Private Data Member(s)

		#region Public Member Functions
		///<summary>
		///	Allow user to set and reset tracing
		///</summary>
		public void SetTrace(bool flag)
		{
			// Has no effect before the bus instance exists.
			if (WB != null)
			{
				WB.SetTrace(flag);
			}
		}
		public bool Initialize(bool withTrace, bool simulate)
		{
			m_traceOn = withTrace;
			m_simulate = simulate;
			if (WB != null)
			{
				// A previous bus instance is released only once all its child threads report
				// terminated, polling every 100 ms; this blocks without limit if they never stop.
				while (!WB.TerminateAllChildThreads())
				{
					Thread.Sleep(100);
				}
				WB = null;
			}
			// The flags above are stored first, so the new instance is created with the requested
			// trace setting.
			Init_WelroNia();
			return WB != null;
		}

		public bool Terminate()
		{
			if (WB != null)
			{
				// Sampling is stopped before child threads are terminated, and each step is
				// retried every 100 ms until it reports success.
				while (!WB.StopSampling())
				{
					Thread.Sleep(100);
				}
				while (!WB.TerminateAllChildThreads())
				{
					Thread.Sleep(100);
				}
				// Clearing the reference lets any later API call lazily create a fresh instance
				// through Init_WelroNia.
				WB = null;
				return true;
			}
			return true;
		}

		public string ListPorts()
		{
			// Every public call creates the bus on demand, so calling Initialize first is not
			// required; without it trace and simulate stay false.
			Init_WelroNia();
			if (WB != null)
			{
				List<string> list = WB.ListPorts();
				return ArrayToString(list);
			}
			return ArrayToString(new List<string>(0));

		}

		///<summary>
		///	Selects the list of serial ports present on the pc in the form of TBL port list. First port will be selected as wellfield bus port.
		///</summary>
		public bool SelectPorts(string ports)
		{
			Init_WelroNia();
			if (WB != null)
			{
				return WB.SelectPorts(StringToList(ports));
			}
			return false;

		}

		public string ConnectedPorts()
		{
			Init_WelroNia();
			if (WB != null)
			{
				return ArrayToString(WB.ConnectedPorts());
			}
			return ArrayToString(new List<string>(0));
		}

		public string ListDevices(string filter, bool listAll, bool configChange, bool extendedFormat)
		{
			Init_WelroNia();

			if (WB != null)
			{
				// The bus call takes the config-change flag as an int, 1 for true and 0 for false.
				if (configChange)
					return DeviceToString(WB.ListDevices(StringToList(filter), listAll, 1, extendedFormat));
				else
					return DeviceToString(WB.ListDevices(StringToList(filter), listAll, 0, extendedFormat));
			}
			return DeviceToString(new List<string>(0));

		}

		///<summary>
		///	Saves name of chosen devices to be connected, these devices must be connected before simulation is started
		///	
		///</summary>
		public bool SelectDevices(string deviceNames)
		{
			Init_WelroNia();
			if (WB != null)
			{
				return WB.SelectDevices(StringToList(deviceNames));
			}
			return false;
		}


		public string ConnectDevices()
		{
			Init_WelroNia();
			if (WB != null)
			{
				return ArrayToString(WB.ConnectDevices());
			}
			return ArrayToString(new List<string>(0));
		}

		public bool DisconnectDevices()
		{
			Init_WelroNia();
			if (WB != null)
			{
				return WB.DisconnectDevices();
			}
			return false;
		}


		public bool StartSampling(string valueNames, int samplingTime, int memoryTime)
		{
			Init_WelroNia();
			if (WB != null)
			{
				// The interface takes milliseconds; multiplying by 10000L turns them into
				// 100-nanosecond ticks, so 50 ms becomes 500000. The long literal keeps large
				// millisecond values from overflowing int arithmetic.
				return WB.StartSampling(StringToList(valueNames), samplingTime * 10000L, memoryTime * 10000L);
			}
			return false;
		}

		public bool StopSampling()
		{
			Init_WelroNia();
			if (WB != null)
			{
				return WB.StopSampling();
			}
			return false;
		}

		public string ReadSampledDisplayAngle(string deviceNames, long t1, long t2, int timeSpan)
		{
			Init_WelroNia();
			if (WB != null)
			{
				// timeSpan arrives in milliseconds and is passed on as ticks (x 10000L); t1 and t2
				// are forwarded unchanged.
				List<WelroNiaValue> arrResults = WB.ReadSampledDisplayAngle(StringToList(deviceNames), t1, t2, timeSpan * 10000L);
				return ValuesToString(arrResults);
			}
			return ValuesToString(new List<WelroNiaValue>(0));
		}
		public bool ReadKeyStatus(int userState)
		{
			Init_WelroNia();
			if (WB != null)
			{
				return WB.ReadKeyStatus(userState);
			}
			return false;
		}
		public string ReadAbsZeroOffset(string deviceNames)
		{
			Init_WelroNia();
			if (WB != null)
			{
				List<WelroNiaValue> arrResults = WB.ReadAbsZeroAngle(StringToList(deviceNames));
				return ValuesToString(arrResults);
			}
			return ValuesToString(new List<WelroNiaValue>(0));
		}
		public bool WriteAbsZeroOffset(string values)
		{
			Init_WelroNia();
			if (WB != null)
			{
				return WB.WriteAbsZeroAngle(StringToValues(values));
			}
			return false;

		}
		#endregion

		#region Private Member Function(s)

		/*****************************************************************
				*	Marshalling functions
				*	
				*******************************************************************/
		private string ArrayToString(List<string> input)
		{
			StringBuilder bld = new StringBuilder();
			if (input != null)
			{
				// Output is the count followed by each element, every one terminated by '$':
				// ["A","B"] becomes "2$A$B$", and an empty or null list becomes "0$".
				bld.Append(input.Count.ToString());
				bld.Append("$");
				foreach (string element in input)
				{
					bld.Append(element);
					bld.Append("$");
				}
			}
			else
			{
				bld.Append("0$");
			}
			return bld.ToString();
		}

		private string ValuesToString(List<WelroNiaValue> input)
		{
			StringBuilder bld = new StringBuilder();
			if (input != null)
			{
				bld.Append(input.Count.ToString());
				bld.Append("$");
				foreach (WelroNiaValue result in input)
				{
					// Null elements are left out, while the leading count still reflects the full
					// list size.
					if (result != null)
					{
						bld.Append(result.ToString());
						bld.Append("$");
					}
				}
			}
			else
			{
				bld.Append("0$");
			}
			return bld.ToString();
		}

		private List<WelroNiaValue> StringToValues(string input)
		{
			char[] delim = { '$' };
			char[] nameValueDelim = { ':' };
			string[] fields = input.Split(delim);
			// The first field is the element count; only that many fields are read, so trailing
			// fields past the count are ignored. A count larger than the number of fields present
			// throws when indexing past the end.
			int count = Convert.ToInt32(fields[0]);
			List<WelroNiaValue> values = new List<WelroNiaValue>(count);
			for (int i = 0; i < count; i++)
			{
				string[] nameAndValue = fields[i + 1].Split(nameValueDelim);
				if (nameAndValue.Length == 2)
				{
					WelroNiaValue val = new WelroNiaValue();
					val.cDeviceName = nameAndValue[0];
					val.nValue = Convert.ToDouble(nameAndValue[1]);
					values.Add(val);
				}
			}
			return values;
		}

		private string DeviceToString(List<string> input)
		{
			StringBuilder bld = new StringBuilder();
			if (input != null)
			{
				bld.Append(input.Count.ToString());
				bld.Append("$");
				foreach (string element in input)
				{
					bld.Append(element);
					bld.Append("$");
				}
			}
			else
			{
				bld.Append("0$");
			}
			return bld.ToString();
		}

		///<summary>
		///	Converts a '$' delimited string, led by the element count, to a list
		///</summary>
		private List<string> StringToList(string input)
		{
			// An empty string yields an empty list without parsing a count. A null input throws
			// here.
			if (input.Length > 0)
			{
				char[] delim = { '$' };
				string[] fields = input.Split(delim);
				// Input is "count$e1$e2$...", the same shape the ArrayToString family produces,
				// e.g. "2$A$B$" gives [A, B]; the trailing empty field after the last '$' is never
				// read because only count elements are taken.
				int count = Convert.ToInt32(fields[0]);
				List<string> list = new List<string>(count);
				for (int i = 0; i < count; i++)
				{
					list.Add(fields[i + 1]);
				}
				return list;
			}
			return new List<string>();
		}
		#endregion Private Member Function(s)

		#region Private Member Function(s)

		private void Init_WelroNia()
		{
			if (WB == null)
			{
				// Both branches currently construct the same bus type; the simulate flag does not
				// change which instance is created.
				if (m_simulate)
				{
					WB = new Calsaria.WelroNia(m_traceOn);
				}
				else
				{
					// for future real adapter implementations
					WB = new Calsaria.WelroNia(m_traceOn);
				}
			}
		}

		#endregion Private Member Function(s)
	}
}
