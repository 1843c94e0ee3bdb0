using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Starts stubs/SensorBusStandIn on a port name of its own for one test and stops it again.
    /// </summary>
    sealed class StandInBus : IDisposable
    {
        /// <summary>
        /// The start is spread by process id so that test processes running side by side draw from
        /// separate ranges: id 1234 gives 1234 % 50 = 34, times 20 is 680, plus 900 is 1580, so the
        /// first port is /dev/ttyUSB1581.
        /// </summary>
        static int nextPort = 900 + Process.GetCurrentProcess().Id % 50 * 20;
        public const string ClinoPlus = "A2345C", MinilevelNT = "B3456M", Both = "2$A2345C$B3456M$";
        public readonly string Port;
        readonly Process process;

        public StandInBus(bool switchBox = true, bool namelessSensor = false)
        {
            Port = "/dev/ttyUSB" + Interlocked.Increment(ref nextPort);
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SensorBusStandIn.exe") + "\" " + Port + (switchBox ? "" : " --no-switch-box") + (namelessSensor ? " --nameless-sensor" : ""))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Only the process that opens the port needs the modem-line library.
            start.EnvironmentVariables.Remove("LD_PRELOAD");
            process = Process.Start(start);
            // Reading this line makes the constructor wait until the port exists, so a test never
            // opens it too early.
            string ready = process.StandardOutput.ReadLine();
            if (ready == null || !ready.StartsWith("ready"))
                throw new InvalidOperationException("the stand-in bus did not start: " + ready);
        }

        public void PressKey()
        {
            process.StandardInput.WriteLine("key");
            process.StandardInput.Flush();
            process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited; that case
            // is ignored so the port path is still deleted.
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.WaitForExit();
            File.Delete(Port);
        }
    }
}
