/*
 * Checks the port half of the count-led dollar-string API against the machine's real serial ports.
 * ListPorts must match SerialPort.GetPortNames sorted ordinally. ConnectedPorts may keep only a
 * subset of what was selected, leaving out ports that cannot be opened, and later device calls on
 * such ports yield empty lists. An empty selection string, and a count of zero in front of stray
 * fields, both select nothing.
 */
using System;
using System.IO.Ports;
using System.Linq;
using WBAPI;
using Xunit;

namespace Tests
{
    public class WelroNiaAPIPortTests
    {
        [Fact]
        public void ListsSelectsAndConnectsTheMachinesPorts()
        {
            using (WelroNiaAPI api = new WelroNiaAPI())
            {
                // Ordinal order, because ListPorts is expected to give the names in exactly that
                // order.
                string[] machine = SerialPort.GetPortNames().OrderBy(p => p, StringComparer.Ordinal).ToArray();
                string listed = api.ListPorts();
                Assert.Equal(machine.Length + "$" + string.Concat(machine.Select(p => p + "$")), listed);

                Assert.True(api.SelectPorts(listed));
                string[] connected = api.ConnectedPorts().Split('$');
                // Splitting "2$a$b$" on dollars gives "2", "a", "b" and a trailing empty field,
                // four parts in all, so the count must equal the length less two.
                Assert.Equal(connected.Length - 2, int.Parse(connected[0]));
                // Only a subset is required, since ports the machine lists but that fail to open
                // are left out.
                Assert.Subset(machine.ToHashSet(), connected.Skip(1).Take(connected.Length - 2).ToHashSet());
            }
        }

        [Fact]
        public void PortThatCannotBeOpenedIsLeftOutOfConnectedPorts()
        {
            using (WelroNiaAPI api = new WelroNiaAPI())
            {
                // Neither name can be opened, so the selection succeeds but connects nothing.
                Assert.True(api.SelectPorts("2$/dev/ttyS99$/dev/no-such-port$"));
                Assert.Equal("0$", api.ConnectedPorts());
                Assert.Equal("0$", api.ListDevices("1$00000C$", true, false, false));
                Assert.Equal("0$", api.ConnectDevices());
            }
        }

        [Fact]
        public void DollarStringsAreCountLed()
        {
            using (WelroNiaAPI api = new WelroNiaAPI())
            {
                // Nothing selected yet: an empty count-led list.
                Assert.Equal("0$", api.ConnectedPorts());
                // An empty input is an empty list, not an error.
                Assert.True(api.SelectPorts(""));
                Assert.Equal("0$", api.ConnectedPorts());
                // Only as many fields as the count says are read.
                Assert.True(api.SelectPorts("0$/dev/ttyS0$"));
                Assert.Equal("0$", api.ConnectedPorts());
            }
        }
    }
}
