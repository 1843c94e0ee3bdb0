using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Calsaria;
using WBAPI;
using Xunit;

namespace Tests
{
    public class WelroNiaBusTests
    {
        [Fact]
        public void WritesAndReadsEepromBytesAndPages()
        {
            WelroNiaSamplingTests.WithConnectedSensors((bus, bus485) =>
            {
                // One byte for the MinilevelNT and a four-byte page for the ClinoPlus, written in
                // a single call; each entry carries its own status.
                WelroNiaEepromData single = new WelroNiaEepromData(StandInBus.MinilevelNT, 0x50, 1) { aEepromData = new byte[] { 0xA7 } };
                WelroNiaEepromData page = new WelroNiaEepromData(StandInBus.ClinoPlus, 0x60, 4) { aEepromData = new byte[] { 1, 2, 3, 4 } };
                List<WelroNiaEepromData> written = bus485.WriteEepromData(new List<WelroNiaEepromData> { single, page });
                Assert.Equal(new[] { 0, 0 }, new[] { written[0].nStatus, written[1].nStatus });

                List<WelroNiaEepromData> read = bus485.ReadEepromData(new List<WelroNiaEepromData>
                {
                    new WelroNiaEepromData(StandInBus.MinilevelNT, 0x50, 1),
                    new WelroNiaEepromData(StandInBus.ClinoPlus, 0x5F, 6),
                    new WelroNiaEepromData("X9999C", 0x60, 1),
                });
                Assert.Equal(new byte[] { 0xA7 }, read[0].aEepromData);
                // The leading and trailing zeros are the untouched bytes around the page.
                Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 0 }, read[1].aEepromData);
                Assert.Equal(new[] { 0, 0, 2 }, new[] { read[0].nStatus, read[1].nStatus, read[2].nStatus });
            });
        }

        [Fact]
        public void EepromBeforeConnectDevicesIsLeftUntouched()
        {
            using (StandInBus bus = new StandInBus())
            {
                WelroNiaSamplingTests.WithSelectedPort(bus, bus485 =>
                {
                    // Byte 0 holds the sensor's bus address, 1.
                    WelroNiaEepromData address = new WelroNiaEepromData(0, 0, 1);
                    // The sensor is not connected yet, so the read does not reach the bus and the
                    // buffer keeps its zero rather than the address 1.
                    Assert.Equal(new byte[] { 0 }, bus485.ReadEepromData(new List<WelroNiaEepromData> { address })[0].aEepromData);
                });
            }
        }

        [Fact]
        public void TransfersAMessageAndHandsBackTheReply()
        {
            WelroNiaSamplingTests.WithConnectedSensors((bus, bus485) =>
            {
                // Read byte 0x0A, the low byte of the ClinoPlus serial 12345 (0x3039), at its own address.
                WelroNiaTransferMsg message = bus485.TransferMsg(new List<WelroNiaTransferMsg> { new WelroNiaTransferMsg(StandInBus.ClinoPlus, -1, -1, 2, 0x0A << 8) })[0];
                Assert.Equal(0, message.nStatus);
                Assert.Equal(1, message.nRS485Address);
                // Serial 12345 is 0x3039, and its low byte is 0x39.
                Assert.Equal(0x39, message.nInputData);
            });
        }

        [Fact]
        public void SwitchesTheSwitchBoxPowerOfOnePortAndOfAList()
        {
            using (StandInBus first = new StandInBus())
            using (StandInBus second = new StandInBus())
            {
                WelroNia bus485 = new WelroNia(false);
                try
                {
                    Assert.Equal(WelroNiaSwitchBoxPowerState.psOff, bus485.SwitchBoxPower(first.Port, WelroNiaSwitchBoxPowerState.psGetPowerState));
                    Assert.Equal(WelroNiaSwitchBoxPowerState.psOn, bus485.SwitchBoxPower(first.Port, WelroNiaSwitchBoxPowerState.psOn));
                    Assert.Equal(WelroNiaSwitchBoxPowerState.psOn, bus485.SwitchBoxPower(first.Port, WelroNiaSwitchBoxPowerState.psGetPowerState));

                    List<string> both = new List<string> { first.Port, second.Port };
                    // The list form answers one state per port, in the order given: the first port
                    // was switched on above, the second never was.
                    Assert.Equal(new[] { WelroNiaSwitchBoxPowerState.psOn, WelroNiaSwitchBoxPowerState.psOff },
                        bus485.SwitchBoxPower(both, WelroNiaSwitchBoxPowerState.psGetPowerState).ToArray());
                    // Switching off returns the new state of every port.
                    Assert.Equal(new[] { WelroNiaSwitchBoxPowerState.psOff, WelroNiaSwitchBoxPowerState.psOff },
                        bus485.SwitchBoxPower(both, WelroNiaSwitchBoxPowerState.psOff).ToArray());
                }
                finally
                {
                    WelroNiaSamplingTests.Terminate(bus485);
                }
            }
        }

        [Fact]
        public void SwitchBoxPowerWithoutASwitchBoxOrAPort()
        {
            using (StandInBus bus = new StandInBus(switchBox: false))
            {
                WelroNia bus485 = new WelroNia(false);
                try
                {
                    Assert.Equal(WelroNiaSwitchBoxPowerState.psNoSwitchBoxDevice, bus485.SwitchBoxPower(bus.Port, WelroNiaSwitchBoxPowerState.psOn));
                    Assert.Equal(WelroNiaSwitchBoxPowerState.psCommError, bus485.SwitchBoxPower("/dev/no-such-port", WelroNiaSwitchBoxPowerState.psOn));
                    // No port list: nothing is switched, and the call hands back an empty list.
                    Assert.Empty(bus485.SwitchBoxPower((List<string>)null, WelroNiaSwitchBoxPowerState.psOn));
                }
                finally
                {
                    WelroNiaSamplingTests.Terminate(bus485);
                }
            }
        }

        [Fact]
        public void TraceWritesEachCallOnlyWhileOn()
        {
            string directory = Path.Combine(Path.GetTempPath(), "trace-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // The trace file is written to the current directory, which is process-wide, so the
            // test works in a fresh directory and restores the previous one in finally.
            string previous = Environment.CurrentDirectory;
            Environment.CurrentDirectory = directory;
            try
            {
                WelroNia bus485 = new WelroNia(false);
                bus485.SelectPorts(new List<string> { "/dev/no-such-port" });
                bus485.ConnectedPorts();
                // Trace is off by default, so the calls leave no file.
                Assert.False(File.Exists("WelroNiaTrace.txt"));

                bus485.SetTrace(true);
                bus485.SelectPorts(new List<string> { "/dev/no-such-port" });
                bus485.ConnectedPorts();
                string trace = File.ReadAllText("WelroNiaTrace.txt");
                Assert.Contains("SelectPorts( aPortNames", trace);
                Assert.Contains("/dev/no-such-port", trace);
                Assert.Contains("ConnectedPorts()", trace);
                WelroNiaSamplingTests.Terminate(bus485);

                // The file is removed so that the next check sees only what the API instance
                // wrote, after Initialize was called with true as its first argument.
                File.Delete("WelroNiaTrace.txt");
                using (WelroNiaAPI api = new WelroNiaAPI())
                {
                    Assert.True(api.Initialize(true, false));
                    api.ListPorts();
                }
                Assert.Contains("ListPorts()", File.ReadAllText("WelroNiaTrace.txt"));
            }
            finally
            {
                Environment.CurrentDirectory = previous;
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void TerminateStopsSamplingAndLaterCallsRunOnAFreshInstance()
        {
            using (StandInBus bus = new StandInBus())
            {
                // Not in a using block, because the test disposes the instance itself after
                // checking Terminate.
                WelroNiaAPI api = new WelroNiaAPI();
                Assert.True(api.Initialize(false, false));
                WelroNiaSamplingTests.Connect(api, bus);
                // "0$" asks for no values; the two numbers are the sampling interval and duration
                // in milliseconds.
                Assert.True(api.StartSampling("0$", 100, 60000));
                Thread.Sleep(500);

                Assert.True(api.Terminate());
                // After Terminate, the ports and sampled values are gone.
                Assert.Equal("0$", api.ConnectedPorts());
                Assert.Equal("0$", api.ReadSampledDisplayAngle(StandInBus.Both, 0, 0, 0));
                // The port was released: a fresh instance finds the sensors again.
                Assert.True(api.SelectPorts("1$" + bus.Port + "$"));
                Assert.Equal(StandInBus.Both, api.ListDevices("1$00000C$", true, false, false));
                // Initialize starts over again, so no port is connected afterwards.
                Assert.True(api.Initialize(false, false));
                Assert.Equal("0$", api.ConnectedPorts());
                api.Dispose();

                WelroNia bus485 = WelroNiaSamplingTests.Connect(bus);
                // The list form takes times in 100-nanosecond ticks: 1000000 is 100 ms and
                // 600000000 is 60 s, matching the API's 100 and 60000 above.
                Assert.True(bus485.StartSampling(new List<string>(), 1000000L, 600000000L));
                bool stopped = false;
                // Polls up to 50 times, 100 ms apart, about five seconds in all, until
                // TerminateAllChildThreads returns true.
                for (int n = 0; n < 50 && !stopped; n++)
                {
                    stopped = bus485.TerminateAllChildThreads();
                    Thread.Sleep(100);
                }
                Assert.True(stopped);
                Assert.Empty(bus485.ConnectedPorts());
            }
        }
    }
}
