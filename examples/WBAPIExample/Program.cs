// Example of WelroNiaAPI: finds the sensors on a serial port, connects them, reads and writes the
// absolute zero offset, samples display angles and reads the key status, printing each answer.
//   mono WBAPIExample.exe [port]      (default: the last port that ListPorts gives)
using System;
using System.Threading;
using WBAPI;

class Program
{
    static void Main(string[] args)
    {
        WelroNiaAPI api = new WelroNiaAPI();
        Console.WriteLine("Initialize: " + api.Initialize(false, false));
        string ports = api.ListPorts();
        Console.WriteLine("ListPorts: " + ports);
        string[] fields = ports.Split('$');
        string port = args.Length > 0 ? args[0] : fields[int.Parse(fields[0])];
        Console.WriteLine("SelectPorts: " + api.SelectPorts("1$" + port + "$"));

        string devices = api.ListDevices("1$00000C$", true, false, false);
        Console.WriteLine("ListDevices: " + devices);
        Console.WriteLine("SelectDevices: " + api.SelectDevices(devices));
        Console.WriteLine("ConnectDevices: " + api.ConnectDevices());

        Console.WriteLine("ReadAbsZeroOffset: " + api.ReadAbsZeroOffset(devices));
        string first = devices.Split('$')[1];
        Console.WriteLine("WriteAbsZeroOffset: " + api.WriteAbsZeroOffset("1$" + first + ":0.125$"));
        Console.WriteLine("ReadAbsZeroOffset: " + api.ReadAbsZeroOffset(devices));

        long start = DateTime.UtcNow.Ticks;
        Console.WriteLine("StartSampling: " + api.StartSampling("1$DisplayAngle$", 100, 60000));
        Thread.Sleep(1500);
        Console.WriteLine("ReadSampledDisplayAngle: " + api.ReadSampledDisplayAngle(devices, start, DateTime.UtcNow.Ticks, 0));
        Console.WriteLine("StopSampling: " + api.StopSampling());
        Console.WriteLine("ReadKeyStatus: " + api.ReadKeyStatus(0));

        Console.WriteLine("DisconnectDevices: " + api.DisconnectDevices());
        Console.WriteLine("Terminate: " + api.Terminate());
    }
}
