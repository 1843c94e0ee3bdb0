using Calsaria;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Rules of the sampler's request lists on a port that is not open, so that no device answers.
    /// </summary>
    public class WelroNiaSamplerTests
    {
        [Fact]
        public void RequestListsLeaveNoSlotOpenAndNoFieldWiped()
        {
            WelroNia bus485 = new WelroNia(false);
            WelroNiaPort port = new WelroNiaPort(0, "/dev/no-such-port");
            try
            {
                port.AssignMsgType(WelroNiaMsgType.WelroNia_9600);
                long span = port.OneMessageRoundtripTime();

                // Only ZeroPlus and Cube devices take the synch; a list without one is done at once.
                WelroNiaDevice clinoPlus = new WelroNiaDevice(null, WelroNiaDeviceType.ClinoPlus, port, 1, 1);
                Assert.True(new WelroNiaSampler(bus485).WriteSynch(WelroNiaSampler.aDevices(clinoPlus), span, span - 1));

                // The restore fills the member bits; a device that does not answer keeps its group.
                WelroNiaDevice meter = new WelroNiaDevice(null, WelroNiaDeviceType.BlueMETER, port, 2, 1);
                meter.cSensorsEntry.nGroupID = 7;
                meter.nGroupHandling_MemberBits = 5;
                Assert.False(new WelroNiaSampler(bus485).RestoreGroupFromEEPROM(WelroNiaSampler.aDevices(meter), span, span - 1));
                Assert.Equal(7, meter.cSensorsEntry.nGroupID);
                Assert.Equal(0, meter.nGroupHandling_MemberBits);
            }
            finally
            {
                port.Close();
                port.Dispose();
                WelroNiaSamplingTests.Terminate(bus485);
            }
        }
    }
}
