using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Calsaria;
using WBAPI;
using Xunit;

namespace Tests
{
    public class WelroNiaReadingTests
    {
        /// <summary>
        /// Builds the name-and-value entry that the write calls take, leaving its other fields at
        /// their defaults.
        /// </summary>
        static WelroNiaValue Named(string name, double value)
        {
            return new WelroNiaValue { cDeviceName = name, nValue = value };
        }

        [Fact]
        public void WrittenAbsZeroIsHeldReadBackAndTakenOffSampledClinoPlusAngles()
        {
            WelroNiaSamplingTests.WithConnectedSensors((bus, bus485) =>
            {
                Assert.Equal(0.01, bus485.ReadAbsZeroAngle(0).Single().nValue, 6);
                Assert.True(bus485.WriteAbsZeroAngle(new List<WelroNiaValue> { Named(StandInBus.ClinoPlus, 0.2) }));
                Assert.Equal(0.2, bus485.ReadAbsZeroAngle(new List<string> { StandInBus.ClinoPlus }).Single().nValue, 6);
                // Index -1 reads every connected sensor, both of them.
                Assert.Equal(2, bus485.ReadAbsZeroAngle(-1).Count);

                // Samples every 100 ms (1000000 ticks) for up to 60 s; 1.5 s of sampling gives
                // several readings.
                Assert.True(bus485.StartSampling(new List<string> { "DisplayAngle" }, 1000000L, 600000000L));
                Thread.Sleep(1500);
                List<WelroNiaValue> angles = bus485.ReadSampledDisplayAngle(0, 0, 0, 0);
                Assert.True(bus485.StopSampling());
                Assert.NotEmpty(angles);
                // Stand-in angle 0.25 +- 0.05, less 0.2 absolute and -0.002 relative zero.
                Assert.All(angles, v => Assert.InRange(v.nValue, 0.052 - 0.05 - 1e-6, 0.052 + 0.05 + 1e-6));
            });
        }

        [Fact]
        public void WrittenRelZeroIsHeldAndReadBack()
        {
            WelroNiaSamplingTests.WithConnectedSensors((bus, bus485) =>
            {
                Assert.Equal(-0.002, bus485.ReadRelZeroAngle(0).Single().nValue, 6);
                Assert.True(bus485.WriteRelZeroAngle(new List<WelroNiaValue> { Named(StandInBus.ClinoPlus, 0.03) }));
                Assert.Equal(0.03, bus485.ReadRelZeroAngle(new List<string> { StandInBus.ClinoPlus }).Single().nValue, 6);
            });
        }

        [Fact]
        public void ReadsRawAngleAndTemperature()
        {
            WelroNiaSamplingTests.WithConnectedSensors((bus, bus485) =>
            {
                // The MinilevelNT answers from its own memory: its angle and temperature.
                Assert.InRange(bus485.ReadRawAngle(1).Single().nValue, -0.55, -0.45);
                Assert.InRange(bus485.ReadTemperature(1).Single().nValue, 21.5, 22.5);
                // The ClinoPlus reads the bytes 6..9 that the code asks for: its relative zero.
                Assert.Equal(-0.002, bus485.ReadRawAngle(0).Single().nValue, 6);
            });
        }

        [Fact]
        public void TemperatureCoefficientOfTheMinilevelNT()
        {
            WelroNiaSamplingTests.WithConnectedSensors((bus, bus485) =>
            {
                // The MinilevelNT coefficient starts at 0.01 and holds what is written.
                Assert.Equal(0.01, bus485.ReadTemperatureCoefficient(1).Single().nValue, 6);
                Assert.True(bus485.WriteTemperatureCoefficient(new List<WelroNiaValue> { Named(StandInBus.MinilevelNT, 0.025) }));
                Assert.Equal(0.025, bus485.ReadTemperatureCoefficient(1).Single().nValue, 6);
                WelroNiaValue clino = bus485.ReadTemperatureCoefficient(0).Single();
                // The ClinoPlus answers with status 1 rather than a coefficient.
                Assert.Equal(1, clino.nStatus);
            });
        }

        [Fact]
        public void KeyStatusFollowsTheClinoPlusKey()
        {
            using (StandInBus bus = new StandInBus())
            using (WelroNiaAPI api = new WelroNiaAPI())
            {
                WelroNiaSamplingTests.Connect(api, bus);
                // The key status is read from the ClinoPlus: false, then true right after the
                // press, then false again a second later.
                Assert.False(api.ReadKeyStatus(0));
                bus.PressKey();
                Assert.True(api.ReadKeyStatus(0));
                Thread.Sleep(1000);
                Assert.False(api.ReadKeyStatus(0));

                // While sampling, from the angle replies.
                Assert.True(api.StartSampling("1$DisplayAngle$", 100, 60000));
                Thread.Sleep(500);
                Assert.False(api.ReadKeyStatus(0));
                bus.PressKey();
                Thread.Sleep(300);
                Assert.True(api.ReadKeyStatus(0));
                Assert.True(api.StopSampling());
            }
        }

        [Fact]
        public void WelroNiaAPIReadsAndWritesAbsZeroOffsets()
        {
            using (StandInBus bus = new StandInBus())
            using (WelroNiaAPI api = new WelroNiaAPI())
            {
                WelroNiaSamplingTests.Connect(api, bus);
                Assert.True(api.WriteAbsZeroOffset("1$" + StandInBus.ClinoPlus + ":0.125$"));
                // The read comes back in bracketed form: name, status, sequence, two times and the
                // value, with the zeros that a direct read reports.
                Assert.Equal("1$[dev=A2345C:sta=0:seq=0:t1=0:t2=0:val=0.125]$", api.ReadAbsZeroOffset("1$" + StandInBus.ClinoPlus + "$"));
                // A field without its value is left out.
                Assert.True(api.WriteAbsZeroOffset("1$" + StandInBus.ClinoPlus + "$"));
                Assert.Equal("1$[dev=A2345C:sta=0:seq=0:t1=0:t2=0:val=0.125]$", api.ReadAbsZeroOffset("1$" + StandInBus.ClinoPlus + "$"));
            }
        }

        [Fact]
        public void ReadingErrorPaths()
        {
            using (StandInBus bus = new StandInBus())
            {
                WelroNiaSamplingTests.WithSelectedPort(bus, bus485 =>
                {
                    // Before ConnectDevices nothing is read or written.
                    Assert.Empty(bus485.ReadAbsZeroAngle(-1));
                    Assert.False(bus485.WriteAbsZeroAngle(new List<WelroNiaValue> { Named(StandInBus.ClinoPlus, 0.2) }));
                    Assert.False(bus485.ReadKeyStatus(0));
                });
                WelroNiaSamplingTests.WithConnectedSensors(bus, bus485 =>
                {
                    // A name that is not selected.
                    Assert.Empty(bus485.ReadAbsZeroAngle(new List<string> { "X9999C" }));
                    Assert.Equal(0.01, bus485.ReadAbsZeroAngle(0).Single().nValue, 6);
                });
            }
        }
    }
}
