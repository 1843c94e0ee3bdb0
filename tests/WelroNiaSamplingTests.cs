/*
 * xUnit tests that drive a WelroNia instance, and its string-based WelroNiaAPI wrapper, against a
 * StandInBus that simulates two sensors on one port. The helpers enforce the required order of
 * calls: select the port, list devices, select them, then connect. Each test then starts sampling,
 * sleeps so values can collect, reads them and stops sampling. Terminate always runs in a finally
 * block, so the instance is ended even when an assertion throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Calsaria;
using WBAPI;
using Xunit;

namespace Tests
{
    public class WelroNiaSamplingTests
    {
        /// <summary>
        /// The order matters: Connect checks that both ListDevices and ConnectDevices return
        /// exactly this sequence, and index reads use it, so index 0 is ClinoPlus and index 1 is
        /// MinilevelNT.
        /// </summary>
        static readonly List<string> Names = new List<string> { StandInBus.ClinoPlus, StandInBus.MinilevelNT };

        /// <summary>A WelroNia with both stand-in sensors listed, selected and connected.</summary>
        internal static WelroNia Connect(StandInBus bus)
        {
            WelroNia bus485 = new WelroNia(false);
            Assert.True(bus485.SelectPorts(new List<string> { bus.Port }));
            Assert.Equal(Names, bus485.ListDevices(new List<string> { "00000C" }, true, 0, false));
            Assert.True(bus485.SelectDevices(new List<string>(Names)));
            // ConnectDevices returns the names it connected, so equality with Names means both
            // sensors are connected.
            Assert.Equal(Names, bus485.ConnectDevices());
            return bus485;
        }

        /// <summary>Runs a job on both stand-in sensors, connected, and ends the instance afterwards.</summary>
        internal static void WithConnectedSensors(Action<StandInBus, WelroNia> job)
        {
            // The using block disposes the bus only after the inner helper returns, which is after
            // Terminate has ended the instance.
            using (StandInBus bus = new StandInBus())
                WithConnectedSensors(bus, bus485 => job(bus, bus485));
        }

        internal static void WithConnectedSensors(StandInBus bus, Action<WelroNia> job)
        {
            WelroNia bus485 = Connect(bus);
            // Without the finally block, a failing assertion inside the job would leave the
            // instance running into the next test.
            try
            {
                job(bus485);
            }
            finally
            {
                Terminate(bus485);
            }
        }

        /// <summary>Runs a job on a fresh instance with only the stand-in's port selected, and ends it afterwards.</summary>
        internal static void WithSelectedPort(StandInBus bus, Action<WelroNia> job)
        {
            WelroNia bus485 = new WelroNia(false);
            try
            {
                Assert.True(bus485.SelectPorts(new List<string> { bus.Port }));
                job(bus485);
            }
            finally
            {
                Terminate(bus485);
            }
        }

        /// <summary>Ends the instance and waits for its background thread.</summary>
        internal static void Terminate(WelroNia bus485)
        {
            // Polls at most 50 times at 100 ms, about 5 s in all, and returns without failing if
            // the instance never reports that its threads have ended.
            for (int n = 0; n < 50 && !bus485.TerminateAllChildThreads(); n++)
                Thread.Sleep(100);
        }

        /// <summary>A WelroNiaAPI with both stand-in sensors listed, selected and connected.</summary>
        internal static void Connect(WelroNiaAPI api, StandInBus bus)
        {
            // The string API uses "count$item$...$". The read results are parsed the same way
            // further down.
            Assert.True(api.SelectPorts("1$" + bus.Port + "$"));
            Assert.Equal(StandInBus.Both, api.ListDevices("1$00000C$", true, false, false));
            Assert.True(api.SelectDevices(StandInBus.Both));
            Assert.Equal(StandInBus.Both, api.ConnectDevices());
        }

        /// <summary>
        /// Requires strictly rising start times, so two equal timestamps fail. An empty or one-item
        /// list passes.
        /// </summary>
        static void AssertRising(List<WelroNiaValue> values)
        {
            for (int n = 1; n < values.Count; n++)
                Assert.True(values[n].nDateTime1 > values[n - 1].nDateTime1);
        }

        [Fact]
        public void SamplesDisplayAnglesAndTemperaturesByNameAndIndex()
        {
            WelroNiaSamplingTests.WithConnectedSensors((bus, bus485) =>
            {
                // Captured before StartSampling so that the averaging window used later covers
                // every sample.
                long start = DateTime.UtcNow.Ticks;
                // Both spans are in 100 ns ticks: 1000000 is 0.1 s and 600000000 is 60 s. These
                // match the 100 and 60000 ms passed to the string API below.
                Assert.True(bus485.StartSampling(new List<string> { "DisplayAngle", "Temperature" }, 1000000L, 600000000L));
                // At 0.1 s, two seconds allow up to about 20 samples per device, well above the
                // minimum of 5 checked below.
                Thread.Sleep(2000);
                List<WelroNiaValue> angles = bus485.ReadSampledDisplayAngle(new List<string> { StandInBus.MinilevelNT }, 0, 0, 0);
                List<WelroNiaValue> temperatures = bus485.ReadSampledTemperature(1, 0, 0, 0);
                List<WelroNiaValue> clinoTemperatures = bus485.ReadSampledTemperature(new List<string> { StandInBus.ClinoPlus }, 0, 0, 0);
                Assert.True(bus485.StopSampling());

                Assert.True(angles.Count >= 5, "angles: " + angles.Count);
                Assert.All(angles, v => Assert.Equal(StandInBus.MinilevelNT, v.cDeviceName));
                // MinilevelNT angles must lie within -0.5 ± 0.06.
                Assert.All(angles, v => Assert.InRange(v.nValue, -0.56, -0.44));
                AssertRising(angles);
                Assert.True(temperatures.Count >= 2, "temperatures: " + temperatures.Count);
                // Index 1 gives 21.4 to 22.6, while ClinoPlus by name gives 20.4 to 21.6, so the
                // two reads must come from different sensors.
                Assert.All(temperatures, v => Assert.InRange(v.nValue, 21.4, 22.6));
                Assert.NotEmpty(clinoTemperatures);
                Assert.All(clinoTemperatures, v => Assert.Equal(StandInBus.ClinoPlus, v.cDeviceName));
                Assert.All(clinoTemperatures, v => Assert.InRange(v.nValue, 20.4, 21.6));

                List<WelroNiaValue> clino = bus485.ReadSampledDisplayAngle(0, 0, 0, 0);
                Assert.NotEmpty(clino);
                Assert.All(clino, v => Assert.Equal(StandInBus.ClinoPlus, v.cDeviceName));
                // The ClinoPlus angle comes back less its absolute (0.01) and relative (-0.002) zero.
                Assert.All(clino, v => Assert.InRange(v.nValue, 0.25 - 0.05 - 0.008 - 1e-6, 0.25 + 0.05 - 0.008 + 1e-6));

                // 5000000 ticks is a 0.5 s averaging window. Over roughly 2 s of samples it must
                // produce fewer values than the raw read of the same device.
                List<WelroNiaValue> averages = bus485.ReadSampledDisplayAngle(1, start, DateTime.UtcNow.Ticks, 5000000L);
                Assert.NotEmpty(averages);
                Assert.True(averages.Count < angles.Count);
            });
        }

        [Fact]
        public void SamplesRawCalibrationRecords()
        {
            WelroNiaSamplingTests.WithConnectedSensors((bus, bus485) =>
            {
                Assert.True(bus485.StartSampling(new List<string> { "Calibration" }, 1000000L, 600000000L));
                Thread.Sleep(2000);
                List<WelroNiaRawCalibRecord> records = bus485.ReadSampledRawCalibRecord(0, 0, 0, 0);
                Assert.True(bus485.StopSampling());
                Assert.NotEmpty(records);
                // The stand-in counts 50000 and 60000 plus about 1000 per unit of angle; the
                // ClinoPlus frequency is 1.61087488e12 over the count.
                Assert.All(records, r => Assert.InRange(r.nFrequency1, 1.61087488e12 / 50400, 1.61087488e12 / 50100));
                // A ClinoPlus angle near 0.25 gives a count near 50250. The bounds appear swapped
                // because the frequency falls as the count rises, so the larger count gives the
                // lower limit.
                Assert.All(records, r => Assert.InRange(r.nFrequency2, 1.61087488e12 / 60400, 1.61087488e12 / 60100));
                // Integer division gives 32727 + 136 = 32863 as the lower bound and 32727 + 409 =
                // 33136 as the upper.
                Assert.All(records, r => Assert.InRange(r.nTemperature, 32727 + 273 / 2, 32727 + 273 * 3 / 2));
                // Only Calibration was requested, so no display angles are stored.
                Assert.Empty(bus485.ReadSampledDisplayAngle(0, 0, 0, 0));
            });
        }

        [Fact]
        public void ReadsTheTemperatureAsynchronouslyWhileSamplingAngles()
        {
            WelroNiaSamplingTests.WithConnectedSensors((bus, bus485) =>
            {
                List<WelroNiaValue> delivered = new List<WelroNiaValue>();
                Assert.True(bus485.StartSampling(new List<string> { "DisplayAngle" }, 1000000L, 600000000L));
                Thread.Sleep(500);
                // The callback may run on another thread, so additions to the list are locked.
                Assert.True(bus485.ReadSamplingTemperatureAsync(0, v => { lock (delivered) delivered.Add(v); }));
                // Waits up to about 5 s for the first delivery before stopping.
                for (int n = 0; n < 50 && delivered.Count == 0; n++)
                    Thread.Sleep(100);
                Assert.True(bus485.StopSampling());
                WelroNiaValue temperature = Assert.Single(delivered);
                // This is the range of the ClinoPlus temperature, the device at index 0.
                Assert.InRange(temperature.nValue, 20.4, 21.6);
            });
        }

        [Fact]
        public void WrittenDisplayAnglesAreReadBack()
        {
            WelroNiaSamplingTests.WithConnectedSensors((bus, bus485) =>
            {
                long t = DateTime.UtcNow.Ticks;
                // The value starts at t and ends 0.1 s later. It belongs to MinilevelNT and has
                // value 1.5.
                WelroNiaValue written = new WelroNiaValue(0, 7, 1.5, t, t + 1000000L) { cDeviceName = StandInBus.MinilevelNT };
                Assert.True(bus485.WriteSampledDisplayAngle(new List<WelroNiaValue> { written }));
                WelroNiaValue read = Assert.Single(bus485.ReadSampledDisplayAngle(new List<string> { StandInBus.MinilevelNT }, 0, 0, 0));
                Assert.Equal(1.5, read.nValue);
                Assert.Equal(t, read.nDateTime1);
                Assert.Equal(bus.Port, read.cPortName);
                // Sampling never started and only a MinilevelNT value was written, so index 0
                // (ClinoPlus) has nothing to return.
                Assert.Empty(bus485.ReadSampledDisplayAngle(0, 0, 0, 0));
            });
        }

        [Fact]
        public void WelroNiaAPISamplesWithMillisecondSpans()
        {
            using (StandInBus bus = new StandInBus())
            using (WelroNiaAPI api = new WelroNiaAPI())
            {
                WelroNiaSamplingTests.Connect(api, bus);
                Assert.True(api.StartSampling("1$DisplayAngle$", 100, 60000));
                Thread.Sleep(1500);
                string all = api.ReadSampledDisplayAngle("1$" + StandInBus.ClinoPlus + "$", 0, 0, 0);
                // The last argument is a 500 ms averaging window in this millisecond-based API.
                string averaged = api.ReadSampledDisplayAngle("1$" + StandInBus.ClinoPlus + "$", 0, 0, 500);
                Assert.True(api.StopSampling());
                int count = int.Parse(all.Split('$')[0]);
                Assert.True(count >= 5, all);
                // The split yields the count, then count items, then one empty string after the
                // trailing "$", which makes count + 2 parts.
                Assert.Equal(count + 2, all.Split('$').Length);
                // Every returned item must begin with this fixed prefix.
                Assert.All(all.Split('$').Skip(1).Take(count), v => Assert.StartsWith("[dev=A2345C:sta=0:", v));
                // Averaging must give at least one value, and fewer than the raw count.
                Assert.InRange(int.Parse(averaged.Split('$')[0]), 1, count - 1);
            }
        }

        [Fact]
        public void SamplingErrorPaths()
        {
            using (StandInBus bus = new StandInBus())
            {
                WithSelectedPort(bus, bus485 =>
                {
                    // Before ConnectDevices nothing is sampled.
                    Assert.True(bus485.StartSampling(new List<string>(), 1000000L, 600000000L));
                    Thread.Sleep(500);
                    Assert.Empty(bus485.ReadSampledDisplayAngle(-1, 0, 0, 0));
                    Assert.True(bus485.StopSampling());
                });

                WithConnectedSensors(bus, bus485 =>
                {
                    // A memory span of 0 keeps only values that have not ended before the read.
                    Assert.True(bus485.StartSampling(new List<string> { "DisplayAngle" }, 1000000L, 0));
                    Thread.Sleep(1000);
                    long read = DateTime.UtcNow.Ticks;
                    // An empty result also passes. Any value returned must end at or after the
                    // read time.
                    Assert.All(bus485.ReadSampledDisplayAngle(-1, 0, 0, 0), v => Assert.True(v.nDateTime2 >= read));

                    // Sampling is started again without stopping, this time with a 60 s memory
                    // span.
                    Assert.True(bus485.StartSampling(new List<string> { "DisplayAngle" }, 1000000L, 600000000L));
                    Thread.Sleep(1000);
                    long now = DateTime.UtcNow.Ticks;
                    // A start of 0 with an end of now returns the values collected so far.
                    Assert.NotEmpty(bus485.ReadSampledDisplayAngle(-1, 0, now, 0));
                    // t2 not after t1.
                    Assert.Empty(bus485.ReadSampledDisplayAngle(-1, now, now - 10000000L, 0));
                    // Equal start and end times also return nothing.
                    Assert.Empty(bus485.ReadSampledDisplayAngle(-1, now, now, 0));
                    // A name that is not selected reads every device.
                    Assert.Equal(new[] { StandInBus.ClinoPlus, StandInBus.MinilevelNT },
                        bus485.ReadSampledDisplayAngle(new List<string> { "X9999C" }, 0, 0, 0).Select(v => v.cDeviceName).Distinct());
                    Assert.True(bus485.StopSampling());
                });
            }
        }
    }
}
