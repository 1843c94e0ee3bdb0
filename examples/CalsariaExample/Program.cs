// Example of the WelroNia library's own calls that WelroNiaAPI does not offer: relative zero, raw
// angle, temperature, temperature coefficient, sampled temperature, EEPROM, message transfer and
// switch-box power, printing each answer.
//   mono CalsariaExample.exe port
using System;
using System.Collections.Generic;
using System.Threading;
using Calsaria;

class Program
{
    /// <summary>
    /// Prefixes the element count, so an empty answer prints as "0: " with nothing after it.
    /// </summary>
    static string Show(List<WelroNiaValue> values)
    {
        return values.Count + ": " + string.Join(" ", values);
    }

    static void Main(string[] args)
    {
        // The port must be given as the first argument; with none, args[0] throws
        // IndexOutOfRangeException before the bus is touched.
        string port = args[0];
        WelroNia bus = new WelroNia(false);
        Console.WriteLine("SelectPorts: " + bus.SelectPorts(new List<string> { port }));
        // The later calls index devices[0] and devices[1], so at least two devices must be listed
        // or those lines throw ArgumentOutOfRangeException.
        List<string> devices = bus.ListDevices(new List<string> { "00000C" }, true, 0, false);
        Console.WriteLine("ListDevices: " + string.Join(" ", devices));
        Console.WriteLine("SelectDevices: " + bus.SelectDevices(devices));
        Console.WriteLine("ConnectDevices: " + string.Join(" ", bus.ConnectDevices()));

        // The relative zero is read before and after writing 0.05 to the first device, so the two
        // printed lines can be compared.
        Console.WriteLine("ReadRelZeroAngle: " + Show(bus.ReadRelZeroAngle(-1)));
        Console.WriteLine("WriteRelZeroAngle: " + bus.WriteRelZeroAngle(new List<WelroNiaValue> { new WelroNiaValue { cDeviceName = devices[0], nValue = 0.05 } }));
        Console.WriteLine("ReadRelZeroAngle: " + Show(bus.ReadRelZeroAngle(devices)));
        Console.WriteLine("ReadRawAngle: " + Show(bus.ReadRawAngle(-1)));
        Console.WriteLine("ReadTemperature: " + Show(bus.ReadTemperature(-1)));
        Console.WriteLine("ReadTemperatureCoefficient: " + Show(bus.ReadTemperatureCoefficient(-1)));
        Console.WriteLine("WriteTemperatureCoefficient: " + bus.WriteTemperatureCoefficient(new List<WelroNiaValue> { new WelroNiaValue { cDeviceName = devices[1], nValue = 0.02 } }));
        Console.WriteLine("ReadTemperatureCoefficient: " + Show(bus.ReadTemperatureCoefficient(1)));

        // The read comes after a two-second wait, and StopSampling only after the read.
        Console.WriteLine("StartSampling: " + bus.StartSampling(new List<string> { "Temperature" }, 1000000L, 600000000L));
        Thread.Sleep(2000);
        Console.WriteLine("ReadSampledTemperature: " + Show(bus.ReadSampledTemperature(devices, 0, 0, 0)));
        Console.WriteLine("StopSampling: " + bus.StopSampling());

        // Writes four bytes at EEPROM address 0x60, then reads the same address and length back,
        // so the printed bytes can be checked against 01-02-03-04; eeprom[0] needs a non-empty
        // result.
        List<WelroNiaEepromData> eeprom = bus.WriteEepromData(new List<WelroNiaEepromData> { new WelroNiaEepromData(devices[0], 0x60, 4) { aEepromData = new byte[] { 1, 2, 3, 4 } } });
        Console.WriteLine("WriteEepromData: status " + eeprom[0].nStatus);
        eeprom = bus.ReadEepromData(new List<WelroNiaEepromData> { new WelroNiaEepromData(devices[0], 0x60, 4) });
        Console.WriteLine("ReadEepromData: status " + eeprom[0].nStatus + ", bytes " + BitConverter.ToString(eeprom[0].aEepromData));

        // The last argument is 0x0A shifted left 8 bits, that is 0x0A00 (2560); the reply is
        // printed as eight hex digits.
        List<WelroNiaTransferMsg> messages = bus.TransferMsg(new List<WelroNiaTransferMsg> { new WelroNiaTransferMsg(devices[0], -1, -1, 2, 0x0A << 8) });
        Console.WriteLine("TransferMsg: status " + messages[0].nStatus + ", reply 0x" + messages[0].nInputData.ToString("X8"));

        // Power is switched on, queried and switched off in that order on the port from args[0].
        Console.WriteLine("SwitchBoxPower on: " + bus.SwitchBoxPower(port, WelroNiaSwitchBoxPowerState.psOn));
        Console.WriteLine("SwitchBoxPower state: " + string.Join(" ", bus.SwitchBoxPower(new List<string> { port }, WelroNiaSwitchBoxPowerState.psGetPowerState)));
        Console.WriteLine("SwitchBoxPower off: " + bus.SwitchBoxPower(port, WelroNiaSwitchBoxPowerState.psOff));

        Console.WriteLine("DisconnectDevices: " + bus.DisconnectDevices());
        // Polls every 100 ms until TerminateAllChildThreads returns true, so the line after it
        // always prints True.
        while (!bus.TerminateAllChildThreads())
            Thread.Sleep(100);
        Console.WriteLine("TerminateAllChildThreads: True");
    }
}
