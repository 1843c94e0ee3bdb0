using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class RunInstallerTests
    {
        [Fact]
        public void StartsTheInstallerBesideItselfOnceWithSilentArguments()
        {
            string dir = Path.Combine(Path.GetTempPath(), "RunInstaller-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string here = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(here, "RunInstaller.exe"), Path.Combine(dir, "RunInstaller.exe"));
            File.Copy(Path.Combine(here, "DpinstStandIn.exe"), Path.Combine(dir, "dpinst-amd64.exe"));
            File.Copy(Path.Combine(here, "DpinstStandIn.exe"), Path.Combine(dir, "dpinst-x86.exe"));

            // The working directory is the parent of the copy, not the copy's own directory, so
            // the program can only succeed by finding the installers beside itself.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "RunInstaller.exe") + "\"") { WorkingDirectory = Path.GetTempPath(), UseShellExecute = false };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables.Remove("LD_PRELOAD");
            using (Process p = Process.Start(start))
                Assert.True(p.WaitForExit(60000));

            string expected = Environment.Is64BitOperatingSystem ? "dpinst-amd64" : "dpinst-x86";
            Assert.Equal(new[] { "/S /SE" }, File.ReadAllLines(Path.Combine(dir, expected + ".args")));
            Directory.Delete(dir, true);
        }
    }
}
