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
                string parameter = "/S /SE";
                string processName;

                // Installers are looked up beside this executable, not in the current working
                // directory.
                String cd = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location );

				// The installer follows the OS, not this process: a 32-bit process on 64-bit
				// Windows still needs the amd64 installer.
				if( Environment.Is64BitOperatingSystem )
					processName = cd + @"\dpinst-amd64.exe";
				else
					processName = cd + @"\dpinst-x86.exe";

                if (File.Exists(processName))
                    Process.Start(processName, parameter).WaitForExit();
                else
                    MessageBox.Show("Automatic installation of USB driver aborted.\rPlease visit http://www.ftdichip.com/Drivers/VCP.htm and make sure the latest virtual COM port ( VCP ) driver is installed.");
            }
            catch (Exception exc)
            {
                // Only the message is shown; the stack trace is dropped.
                MessageBox.Show(exc.Message);
            }
        }
    }
}
