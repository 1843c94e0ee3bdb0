using System.Collections.Generic;
using System.Threading;
using Calsaria;
using WBAPI;
using Xunit;

namespace Tests
{
    public class WelroNiaAPIDeviceTests
    {
        [Fact]
        public void ListsSelectsAndConnectsBothSensors()
        {
            using (StandInBus bus = new StandInBus())
            using (WelroNiaAPI api = new WelroNiaAPI())
            {
                Assert.Contains("$" + bus.Port + "$", api.ListPorts());
                Assert.True(api.SelectPorts("1$" + bus.Port + "$"));
                Assert.Equal("1$" + bus.Port + "$", api.ConnectedPorts());
                // With the last flag false, only the two names come back; with it true, each
                // device is described in brackets with its name, port and parent.
                Assert.Equal(StandInBus.Both, api.ListDevices("1$00000C$", true, false, false));
                Assert.Equal("2$[dev=A2345C:com=" + bus.Port + ":parent=-]$[dev=B3456M:com=" + bus.Port + ":parent=-]$",
                    api.ListDevices("1$00000C$", true, false, true));
                Assert.True(api.SelectDevices(StandInBus.Both));
                Assert.Equal(StandInBus.Both, api.ConnectDevices());
            }
        }

        [Fact]
        public void WelroNiaListsConnectsDescribesAndDisconnectsSensors()
        {
            using (StandInBus bus = new StandInBus())
            {
                WelroNiaSamplingTests.WithSelectedPort(bus, bus485 =>
                {
                    List<string> names = bus485.ListDevices(new List<string> { "00000C" }, true, 0, 1, 20, false, 0, false, false);
                    Assert.Equal(new[] { StandInBus.ClinoPlus, StandInBus.MinilevelNT }, names);
                    Assert.True(bus485.SelectDevices(names));
                    Assert.Equal(names, bus485.ConnectDevices());
                    WelroNiaDeviceInfo info = bus485.GetDeviceInfo(StandInBus.ClinoPlus);
                    Assert.True(info.fIsListed);
                    Assert.Equal(bus.Port, info.sPortName);
                    Assert.Equal(1, info.nRS485Address);
                    Assert.Equal(210, info.nFirmware);
                    Assert.True(bus485.DisconnectDevices());
                });
            }
        }

        [Fact]
        public void DeviceThatNamesNoDeviceIsLeftOutAndTheScanEnds()
        {
            using (StandInBus bus = new StandInBus(namelessSensor: true))
            {
                WelroNia bus485 = new WelroNia(false);
                Assert.True(bus485.SelectPorts(new List<string> { bus.Port }));
                List<string> names = null;
                // The scan runs on its own thread so that a hang fails the test through the Join
                // timeout; IsBackground keeps a stuck scan from holding the test process open.
                Thread scan = new Thread(() => names = bus485.ListDevices(new List<string> { "00000C" }, true, 0, 1, 8, false, 0, false, false)) { IsBackground = true };
                scan.Start();
                Assert.True(scan.Join(120000), "the scan did not end");
                // Only the two named sensors are listed, so the device that names nothing is left
                // out.
                Assert.Equal(new[] { StandInBus.ClinoPlus, StandInBus.MinilevelNT }, names);
                WelroNiaSamplingTests.Terminate(bus485);
            }
        }

        [Fact]
        public void FamilyNotOnTheBusListsNothing()
        {
            using (StandInBus bus = new StandInBus())
            using (WelroNiaAPI api = new WelroNiaAPI())
            {
                Assert.True(api.SelectPorts("1$" + bus.Port + "$"));
                // The family code 00000L matches neither sensor, so the result is the empty list
                // "0$".
                Assert.Equal("0$", api.ListDevices("1$00000L$", true, false, false));
            }
        }

        [Fact]
        public void ListDevicesBeforeSelectPortsListsNothing()
        {
            using (WelroNiaAPI api = new WelroNiaAPI())
                Assert.Equal("0$", api.ListDevices("1$00000C$", true, false, false));
        }

        [Fact]
        public void NameThatWasNotListedIsNotConnected()
        {
            using (StandInBus bus = new StandInBus())
            using (WelroNiaAPI api = new WelroNiaAPI())
            {
                Assert.True(api.SelectPorts("1$" + bus.Port + "$"));
                Assert.Equal(StandInBus.Both, api.ListDevices("1$00000C$", true, false, false));
                // The return value is not checked: X9999C was never listed, so ConnectDevices
                // connects nothing.
                api.SelectDevices("1$X9999C$");
                Assert.Equal("0$", api.ConnectDevices());
            }
        }
    }
}
