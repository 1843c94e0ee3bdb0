// Stand-in for the Windows USB serial driver installers dpinst-amd64.exe and dpinst-x86.exe,
// which cannot run here. Copied beside RunInstaller.exe under both names; when started it
// appends the arguments it was given as one line to "<its own name>.args" beside itself and
// exits 0. It installs nothing.
using System;
using System.IO;
using System.Reflection;

namespace DpinstStandIn
{
    class Program
    {
        static int Main(string[] args)
        {
            string self = Assembly.GetExecutingAssembly().Location;
            File.AppendAllText(Path.ChangeExtension(self, ".args"), string.Join(" ", args) + Environment.NewLine);
            return 0;
        }
    }
}
