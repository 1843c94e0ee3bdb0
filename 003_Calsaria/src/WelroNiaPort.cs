///////////////////////////////////////////////////////////
//  WelroNiaPort.cs
//  One serial port of the bus, with its own sending and receiving worker
///////////////////////////////////////////////////////////

using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace Calsaria
{
    /// <summary>
    /// One serial port of the RS485 bus. EnqueueMessage queues a request and returns its message
    /// number at once; the port's worker thread sends the requests one at a time (half duplex:
    /// one request on the line, then its reply or its timeout, then the next) and hands each reply
    /// on through DequeueMessage, carrying in nMsgNr the number of the request it answers.
    ///
    /// Frames on the line (multi-byte fields least significant byte first):
    ///   request: 0xA5, format, tag, address, sub-address, opcode, data (4), ext data (4),
    ///            n, n extra bytes, checksum
    ///   reply:   0x5A, format, tag, address, sub-address, opcode (status), data (4), checksum
    /// format is the port's WelroNiaMsgType, so a device of one family ignores the frames of
    /// another; tag is the low byte of the request's message number and comes back in its reply;
    /// the checksum makes the sum of all bytes of the frame 0 modulo 256.
    /// </summary>
    internal class WelroNiaPort
    {
        public int nPortIndex;
        public string cName;
        public WelroNiaMsgType eMsgType = WelroNiaMsgType.None;
        public WelroNiaSampler cSampler;
        public bool fDone;
        public int nUserState;
        public bool fKeyPressed;
        public long nKeyDateTime;
        public int nSearchMinAddress;
        public int nSearchMaxAddress;
        public long nExtraRoundtripTimespan;
        /// <summary>
        /// Received characters that did not end in a valid reply (collisions, bad checksum).
        /// </summary>
        public int nCongestionCharCount;
        public WelroNiaDeviceType eDetectedInterfaceDeviceType = WelroNiaDeviceType.None;

        private const byte cRequestMark = 0xA5;
        private const byte cReplyMark = 0x5A;
        private const int nRequestLength = 16;  // without extra bytes
        private const int nReplyLength = 11;
        private const long nTurnaroundTime = 100000L;  // 10 ms for the device to answer
        private const long nRoundtripMargin = 400000L; // 40 ms for the way to the device and back

        private class Request
        {
            public int nMsgNr;
            public byte[] aFrame;
            public WelroNiaMsg cMsg;
        }

        private readonly object cLock = new object();
        private readonly Queue<Request> aRequests = new Queue<Request>();
        private readonly Queue<WelroNiaMsg> aReplies = new Queue<WelroNiaMsg>();
        private readonly List<byte> aReceived = new List<byte>();
        private Request cInFlight;
        private long nInFlightDeadline;
        private int nMsgCounter;
        private long nTailDateTime;
        private SerialPort cSerialPort;
        private Thread cWorker;
        private volatile bool fStop;

        public WelroNiaPort(int nPortIndex, string cName)
        {
            this.nPortIndex = nPortIndex;
            this.cName = cName;
            try
            {
                cSerialPort = new SerialPort(cName, BaudRate(eMsgType), Parity.None, 8, StopBits.One);
                cSerialPort.ReadTimeout = 2;
                cSerialPort.WriteTimeout = 1000;
                cSerialPort.Open();
                cWorker = new Thread(Worker);
                cWorker.IsBackground = true;
                cWorker.Start();
            }
            catch (Exception)
            {
                // The port stays closed; the caller sees no devices on it.
                if (cSerialPort != null)
                    cSerialPort.Dispose();
                cSerialPort = null;
            }
        }

        public bool IsOpen()
        {
            SerialPort cPort = cSerialPort;
            return cPort != null && cPort.IsOpen;
        }

        public void Close()
        {
            fStop = true;
            if (cWorker != null && cWorker != Thread.CurrentThread)
                cWorker.Join(1000);
            cWorker = null;
            if (cSerialPort != null && cSerialPort.IsOpen)
                cSerialPort.Close();
        }

        public void Dispose()
        {
            if (cSerialPort != null)
                cSerialPort.Dispose();
            cSerialPort = null;
        }

        public void AssignMsgType(WelroNiaMsgType eMsgType)
        {
            this.eMsgType = eMsgType;
            try
            {
                if (cSerialPort != null && cSerialPort.BaudRate != BaudRate(eMsgType))
                    cSerialPort.BaudRate = BaudRate(eMsgType);
            }
            catch (Exception)
            {
                // The speed stays as it was; the port's requests then go unanswered.
            }
        }

        public void ClearQueues()
        {
            lock (cLock)
            {
                aRequests.Clear();
                aReplies.Clear();
                aReceived.Clear();
                cInFlight = null;
                nTailDateTime = WelroNiaTimer.DateTimeNow();
            }
        }

        public int EnqueueMessage(WelroNiaDeviceType eDeviceType, bool fLocalLegacy, bool fStartSequence, int nRS485Address, int nSubAddress, int nOpcode, int nOutputData, int nOutputExtData, byte[] lpOutputExtraData)
        {
            int nExtra = lpOutputExtraData != null ? lpOutputExtraData.Length : 0;
            Request cRequest = new Request();
            cRequest.cMsg = new WelroNiaMsg();
            cRequest.cMsg.eDeviceType = eDeviceType;
            cRequest.cMsg.fLocalLegacy = fLocalLegacy;
            cRequest.cMsg.nOutputData = nOutputData;
            cRequest.cMsg.nExtData = nOutputExtData;
            cRequest.aFrame = new byte[nRequestLength + nExtra];
            lock (cLock)
            {
                nMsgCounter = (nMsgCounter + 1) & 0x7FFFFFFF;
                cRequest.nMsgNr = nMsgCounter;
                byte[] aFrame = cRequest.aFrame;
                aFrame[0] = cRequestMark;
                aFrame[1] = (byte)eMsgType;
                aFrame[2] = (byte)cRequest.nMsgNr;
                aFrame[3] = (byte)nRS485Address;
                aFrame[4] = (byte)nSubAddress;
                aFrame[5] = (byte)nOpcode;
                PutInt32(aFrame, 6, nOutputData);
                PutInt32(aFrame, 10, nOutputExtData);
                aFrame[14] = (byte)nExtra;
                if (nExtra > 0)
                    Array.Copy(lpOutputExtraData, 0, aFrame, 15, nExtra);
                aFrame[aFrame.Length - 1] = Checksum(aFrame, aFrame.Length - 1);
                aRequests.Enqueue(cRequest);
                nTailDateTime = Math.Max(WelroNiaTimer.DateTimeNow(), nTailDateTime) + MessageTime(nExtra);
            }
            return cRequest.nMsgNr;
        }

        public WelroNiaMsg DequeueMessage()
        {
            lock (cLock)
            {
                return aReplies.Count > 0 ? aReplies.Dequeue() : null;
            }
        }

        public long OutputTailDateTime()
        {
            lock (cLock)
            {
                return Math.Max(WelroNiaTimer.DateTimeNow(), nTailDateTime);
            }
        }

        /// <summary>One request and its reply on the local line.</summary>
        public long OneMessageLocalTime()
        {
            return MessageTime(0);
        }

        public long OneMessageRoundtripTime()
        {
            return OneMessageLocalTime() + nExtraRoundtripTimespan + nRoundtripMargin;
        }

        public long FourMessagesRoundtripTime()
        {
            return 4 * OneMessageLocalTime() + nExtraRoundtripTimespan + nRoundtripMargin;
        }

        /// <summary>A whole command, resends included.</summary>
        public long CommandExecutionTime()
        {
            return 5 * FourMessagesRoundtripTime();
        }

        private long MessageTime(int nExtra)
        {
            // 10 bits a character: start, 8 data bits, stop.
            return (nRequestLength + nExtra + nReplyLength) * 100000000L / BaudRate(eMsgType) + nTurnaroundTime;
        }

        private static int BaudRate(WelroNiaMsgType eMsgType)
        {
            switch (eMsgType)
            {
                case WelroNiaMsgType.WelroNia_57600:
                case WelroNiaMsgType.WelroNia_57600_OverTC:
                    return 57600;
                default:
                    return 9600;
            }
        }

        private static void PutInt32(byte[] aFrame, int nOffset, int nValue)
        {
            for (int n = 0; n < 4; n++)
                aFrame[nOffset + n] = (byte)(nValue >> (8 * n));
        }

        private static byte Checksum(byte[] aFrame, int nLength)
        {
            int nSum = 0;
            for (int n = 0; n < nLength; n++)
                nSum += aFrame[n];
            return (byte)(-nSum);
        }

        private void Worker()
        {
            byte[] aBuffer = new byte[256];
            while (!fStop)
            {
                try
                {
                    Request cSend = null;
                    lock (cLock)
                    {
                        if (cInFlight != null && WelroNiaTimer.DateTimeNow() > nInFlightDeadline)
                            cInFlight = null;
                        if (cInFlight == null && aRequests.Count > 0)
                        {
                            cSend = cInFlight = aRequests.Dequeue();
                            nInFlightDeadline = WelroNiaTimer.DateTimeNow() + OneMessageRoundtripTime() + (cSend.aFrame.Length - nRequestLength) * 100000000L / BaudRate(eMsgType);
                        }
                    }
                    if (cSend != null)
                        cSerialPort.Write(cSend.aFrame, 0, cSend.aFrame.Length);
                    int nRead = 0;
                    try
                    {
                        nRead = cSerialPort.Read(aBuffer, 0, aBuffer.Length);
                    }
                    catch (TimeoutException)
                    {
                    }
                    if (nRead > 0)
                    {
                        lock (cLock)
                        {
                            for (int n = 0; n < nRead; n++)
                                aReceived.Add(aBuffer[n]);
                            ProcessReceived();
                        }
                    }
                }
                catch (Exception)
                {
                    // A port that fails while open (unplugged adapter) leaves its requests
                    // unanswered.
                    if (fStop)
                        break;
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Takes the complete replies off the received bytes; called under cLock. A reply to the
        /// request in flight is handed on; a late reply to an older request is dropped; bytes that
        /// do not form a valid reply are counted as congestion.
        /// </summary>
        private void ProcessReceived()
        {
            while (aReceived.Count > 0)
            {
                if (aReceived[0] != cReplyMark)
                {
                    aReceived.RemoveAt(0);
                    nCongestionCharCount++;
                    continue;
                }
                if (aReceived.Count < nReplyLength)
                    return;
                byte[] aFrame = aReceived.GetRange(0, nReplyLength).ToArray();
                if (Checksum(aFrame, nReplyLength) != 0 || aFrame[1] != (byte)eMsgType)
                {
                    aReceived.RemoveAt(0);
                    nCongestionCharCount++;
                    continue;
                }
                aReceived.RemoveRange(0, nReplyLength);
                if (cInFlight != null && aFrame[2] == (byte)cInFlight.nMsgNr)
                {
                    WelroNiaMsg cMsg = cInFlight.cMsg;
                    cMsg.nMsgNr = cInFlight.nMsgNr;
                    cMsg.nRS485Address = aFrame[3];
                    cMsg.nSubAddress = aFrame[4];
                    cMsg.nOpcode = aFrame[5];
                    cMsg.nInputData = BitConverter.ToInt32(aFrame, 6);
                    aReplies.Enqueue(cMsg);
                    cInFlight = null;
                }
            }
        }
    }
}
