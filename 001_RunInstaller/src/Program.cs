/*
 * Finds the driver installer matching the operating system's bitness beside this executable, runs
 * it silently and waits for it to exit, showing a message box if it is missing or anything throws.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;



namespace RunInstaller
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                string arguments = "/S /SE";
                string installerPath;

                // Using the assembly's location keeps the lookup independent of the current
                // working directory.
                string exeFolder = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location );

                // The installer follows the OS, not this process: a 32-bit process on 64-bit
                // Windows still needs the amd64 installer.
                if( Environment.Is64BitOperatingSystem )
                    installerPath = exeFolder + @"\dpinst-amd64.exe";
                else
                    installerPath = exeFolder + @"\dpinst-x86.exe";

                // Main blocks until the installer exits, and its exit code is ignored.
                if (File.Exists(installerPath))
                    Process.Start(installerPath, arguments).WaitForExit();
                else
                    MessageBox.Show("Automatic installation of USB driver aborted.\rPlease visit http://www.ftdichip.com/Drivers/VCP.htm and make sure the latest virtual COM port ( VCP ) driver is installed.");
            }
            catch (Exception exc)
            {
                // Any failure, such as the process failing to start, is reported only by its
                // message.
                MessageBox.Show(exc.Message);
            }
        }
    }
}
