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

				// IntPtr.Size reflects this process, not the OS: a 32-bit process on 64-bit
				// Windows gets 4 and picks the x86 installer.
				if( IntPtr.Size == 8 )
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
