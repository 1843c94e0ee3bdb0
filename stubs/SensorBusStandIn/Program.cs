// Stand-in for an RS485 sensor bus, which does not exist here: a pseudo-terminal whose slave side
// is linked at a serial port name (default /dev/ttyUSB90), with a ClinoPlus at bus address 1, a
// MinilevelNT at bus address 2 and a switch box at bus address 254 answering on the master side in
// WelroNiaPort's frame. Each sensor keeps its own byte memory, which the library's reads and
// writes act on, and measures an angle and a temperature of its own that drift over time, with a
// new measurement (and sequence number) every 100 ms. A line "key" on standard input presses the
// ClinoPlus key; with --no-switch-box the bus has no switch box. With --nameless-sensor a third
// device at bus address 3 gives the device code of a BlueCLINO but answers its identity request
// with 0, which names no device. A process that opens the port needs stubs/ptymodem (LD_PRELOAD)
// under Mono.
//
//   mono SensorBusStandIn.exe [link name] [--no-switch-box] [--nameless-sensor]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace SensorBusStandIn
{
    class Sensor
    {
        public const int ChipZeroPlus = 0x003, ChipMinilevelNT = 0x004, ChipClinoPlus = 0x006, ChipBlueClino = 0x01D;
        const long nMeasurementPeriod = 1000000L; // 100 ms in ticks
        static readonly long nStart = DateTime.UtcNow.Ticks;

        public readonly int nChip;
        readonly int nFirmware;
        readonly byte[] aMemory = new byte[256];
        readonly double nBaseAngle, nBaseTemperature;
        readonly int nRefCount;
        readonly float nRefCelsius;
        long nKeyPressedAt;

        public Sensor(int nChip, int nFirmware, int nAddress, int nSerialNr, double nBaseAngle, double nBaseTemperature)
        {
            this.nChip = nChip;
            this.nFirmware = nFirmware;
            this.nBaseAngle = nBaseAngle;
            this.nBaseTemperature = nBaseTemperature;
            aMemory[0] = (byte)nAddress;
            for (int n = 0; n < 3; n++)
                aMemory[0x0A + n] = (byte)(nSerialNr >> (8 * n));
            if (nChip == ChipMinilevelNT)
            {
                PutFloat(83, 0.01f);    // temperature coefficient
            }
            else
            {
                nRefCount = 32727;
                nRefCelsius = 20.0f;
                PutFloat(0x48, nRefCelsius);
                aMemory[0x9E] = (byte)nRefCount;
                aMemory[0x9F] = (byte)(nRefCount >> 8);
                PutFloat(2, 0.01f);     // absolute zero
                PutFloat(6, -0.002f);   // relative zero
            }
        }

        public int nAddress { get { return aMemory[0]; } }

        public void PressKey() { nKeyPressedAt = DateTime.UtcNow.Ticks; }

        bool KeyDown { get { return nChip == ChipClinoPlus && DateTime.UtcNow.Ticks - nKeyPressedAt < 3000000L; } }

        static long Measurement { get { return (DateTime.UtcNow.Ticks - nStart) / nMeasurementPeriod; } }

        double Angle(long m) { return nBaseAngle + 0.05 * Math.Sin(m * 2 * Math.PI / 100); }

        double Temperature(long m) { return nBaseTemperature + 0.5 * Math.Sin(m * 2 * Math.PI / 600); }

        void PutFloat(int nAddress, float nValue) { BitConverter.GetBytes(nValue).CopyTo(aMemory, nAddress); }

        /// <summary>The reply word to a request, or null for a request this sensor does not answer.</summary>
        public int? Answer(int nOpcode, int nData, byte[] aExtra)
        {
            long m = Measurement;
            int nSeq = (int)(m & 0xF) << 28;
            int nAddr = (nData >> 8) & 0xFF;
            switch (nOpcode)
            {
                case 1: // device code and status: firmware, done, key, chip
                    return (nFirmware << 16) | 0x2000 | (KeyDown ? 0x8000 : 0) | nChip;
                case 2: // read a byte of memory; the MinilevelNT refreshes its raw angle and temperature there once a second
                    if (nChip == ChipMinilevelNT)
                    {
                        PutFloat(0x9B, (float)Angle(m - m % 10));
                        PutFloat(163, (float)(Temperature(m - m % 10) - 20));
                    }
                    return aMemory[nAddr];
                case 12: // write a byte, or a page and its verify
                    switch ((nData >> 24) & 0xFF)
                    {
                        case 0x55:
                            for (int n = 0; aExtra != null && n < aExtra.Length; n++)
                                aMemory[(nAddr + n) & 0xFF] = aExtra[n];
                            return 0;
                        case 0xAA:
                            for (int n = 0; aExtra != null && n < aExtra.Length; n++)
                                if (aMemory[(nAddr + n) & 0xFF] != aExtra[n])
                                    return 1;
                            return 0;
                        default:
                            aMemory[nAddr] = (byte)nData;
                            return 0;
                    }
                case 13: // display angle * 2^24 in 28 bits; ClinoPlus: bit 0 is the key
                    {
                        int nAngle = (int)Math.Round(Angle(m) * (1 << 24)) & 0x0FFFFFFF;
                        if (nChip == ChipClinoPlus)
                            nAngle = (nAngle & ~1) | (KeyDown ? 1 : 0);
                        return nSeq | nAngle;
                    }
                case 8: // temperature count
                    {
                        double nSlope = nRefCount > 32000 ? 273 : 379;
                        return (int)Math.Round(nRefCount + (Temperature(m) - nRefCelsius) * nSlope) & 0xFFFF;
                    }
                case 14: // serial and address writes: no answer; a BlueCLINO's identity request: 0, no device
                    return nChip == ChipBlueClino && nData == 0 ? 0 : (int?)null;
                case 5: // calibration frequencies
                case 6:
                    return nSeq | ((int)Math.Round((nOpcode == 5 ? 50000 : 60000) + Angle(m) * 1000 + (Temperature(m) - 20) * 10) & 0x0FFFFFFF);
                default: // anything else: no answer
                    return null;
            }
        }
    }

    class SwitchBox
    {
        public bool fPower;

        public int? Answer(int nOpcode, int nData)
        {
            if (nOpcode != 1)
                return null;
            switch ((uint)nData)
            {
                case 0xAA555501: fPower = true; break;
                case 0xAA555510: fPower = false; break;
                case 0xAA555500: break;
                default: return null;
            }
            return fPower ? 1 : 0;
        }
    }

    class Program
    {
        const int FormatWelroNia9600 = 2, FormatWelroNia57600 = 12;
        const int O_RDWR = 2, O_NOCTTY = 0x100;

        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern int symlink(string target, string link);
        [DllImport("libc", SetLastError = true)] static extern int unlink(string path);

        static readonly object cLock = new object();
        static readonly List<Sensor> aSensors = new List<Sensor>
        {
            new Sensor(Sensor.ChipClinoPlus, 210, 1, 12345, 0.25, 21.0),
            new Sensor(Sensor.ChipMinilevelNT, 120, 2, 23456, -0.5, 22.0),
        };
        static SwitchBox cSwitchBox = new SwitchBox();

        static int Main(string[] args)
        {
            string cLink = args.Length > 0 ? args[0] : "/dev/ttyUSB90";
            if (Array.IndexOf(args, "--no-switch-box") >= 0)
                cSwitchBox = null;
            if (Array.IndexOf(args, "--nameless-sensor") >= 0)
                aSensors.Add(new Sensor(Sensor.ChipBlueClino, 100, 3, 0, 0.0, 20.0));
            int nMaster = posix_openpt(O_RDWR | O_NOCTTY);
            if (nMaster < 0 || grantpt(nMaster) != 0 || unlockpt(nMaster) != 0)
            {
                Console.Error.WriteLine("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
                return 1;
            }
            string cSlave = Marshal.PtrToStringAnsi(ptsname(nMaster));
            // Keep the slave open so the master never reads end-of-file between two users.
            open(cSlave, O_RDWR | O_NOCTTY);
            Process.Start(new ProcessStartInfo("stty", "-F " + cSlave + " raw -echo") { UseShellExecute = false }).WaitForExit();
            unlink(cLink);
            if (symlink(cSlave, cLink) != 0)
            {
                Console.Error.WriteLine("cannot link " + cLink + ": errno " + Marshal.GetLastWin32Error());
                return 1;
            }
            Console.WriteLine("ready " + cLink + " -> " + cSlave + ": ClinoPlus at 1 (serial 12345), MinilevelNT at 2 (serial 23456)" + (cSwitchBox != null ? ", switch box at 254" : ""));
            Console.Out.Flush();

            Thread cInput = new Thread(ReadCommands) { IsBackground = true };
            cInput.Start();

            List<byte> aReceived = new List<byte>();
            byte[] aBuffer = new byte[512];
            while (true)
            {
                int nRead = (int)read(nMaster, aBuffer, (IntPtr)aBuffer.Length);
                if (nRead <= 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                for (int n = 0; n < nRead; n++)
                    aReceived.Add(aBuffer[n]);
                byte[] aReply;
                while ((aReply = NextReply(aReceived)) != null)
                    write(nMaster, aReply, (IntPtr)aReply.Length);
            }
        }

        static void ReadCommands()
        {
            string cLine;
            while ((cLine = Console.ReadLine()) != null)
            {
                if (cLine.Trim() == "key")
                {
                    lock (cLock)
                        foreach (Sensor cSensor in aSensors)
                            cSensor.PressKey();
                    Console.WriteLine("key pressed");
                    Console.Out.Flush();
                }
            }
        }

        static byte Checksum(byte[] aFrame, int nOffset, int nLength)
        {
            int nSum = 0;
            for (int n = 0; n < nLength; n++)
                nSum += aFrame[nOffset + n];
            return (byte)(-nSum);
        }

        /// <summary>
        /// Takes complete request frames off the received bytes and returns the reply to the first
        /// one that is answered; bytes that form no valid request are dropped.
        /// </summary>
        static byte[] NextReply(List<byte> aReceived)
        {
            while (aReceived.Count > 0)
            {
                if (aReceived[0] != 0xA5)
                {
                    aReceived.RemoveAt(0);
                    continue;
                }
                if (aReceived.Count < 16 || aReceived.Count < 16 + aReceived[14])
                    return null;
                byte[] aFrame = aReceived.GetRange(0, 16 + aReceived[14]).ToArray();
                if (Checksum(aFrame, 0, aFrame.Length) != 0)
                {
                    aReceived.RemoveAt(0);
                    continue;
                }
                aReceived.RemoveRange(0, aFrame.Length);
                byte[] aExtra = new byte[aFrame[14]];
                Array.Copy(aFrame, 15, aExtra, 0, aExtra.Length);
                int? nAnswer;
                lock (cLock)
                    nAnswer = Answer(aFrame[1], aFrame[3], aFrame[5], BitConverter.ToInt32(aFrame, 6), aExtra);
                if (nAnswer == null)
                    continue;
                byte[] aReply = new byte[11];
                aReply[0] = 0x5A;
                aReply[1] = aFrame[1];
                aReply[2] = aFrame[2];
                aReply[3] = aFrame[3];
                aReply[4] = aFrame[4];
                aReply[5] = 1;
                BitConverter.GetBytes(nAnswer.Value).CopyTo(aReply, 6);
                aReply[10] = Checksum(aReply, 0, 10);
                return aReply;
            }
            return null;
        }

        static int? Answer(int nFormat, int nAddress, int nOpcode, int nData, byte[] aExtra)
        {
            if (nFormat == FormatWelroNia57600 && nAddress == 254)
                return cSwitchBox != null ? cSwitchBox.Answer(nOpcode, nData) : null;
            if (nFormat != FormatWelroNia9600)
                return null;
            if (nAddress == 255)
            {
                // The common address: one reply for the bus, 0x0FF when more than one sensor answers.
                if (nOpcode != 1 || aSensors.Count == 0)
                    return null;
                return aSensors.Count > 1 ? 0x0FF : aSensors[0].Answer(nOpcode, nData, aExtra);
            }
            foreach (Sensor cSensor in aSensors)
                if (cSensor.nAddress == nAddress)
                    return cSensor.Answer(nOpcode, nData, aExtra);
            return null;
        }
    }
}
