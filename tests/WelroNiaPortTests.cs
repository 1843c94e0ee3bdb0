/*
 * Drives WelroNiaPort at byte level. Each test gets a fresh class instance, which opens a
 * pseudo-terminal through libc, sets the slave end raw, and opens the port on the slave. The test
 * then holds the master end: Receive polls it for request frames, Reply builds eleven-byte reply
 * frames, and Send writes them back. Dequeue polls the port's reply queue until a deadline.
 * Together they check the request layout and checksum, pairing of replies with the single request
 * in flight, timeouts, queue clearing and the timing arithmetic, plus one sampler request that
 * stores a sensor's bus address.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Calsaria;
using Xunit;

namespace Tests
{
    /// <summary>
    /// WelroNiaPort, and the sampler's requests over it, against a pseudo-terminal whose other end
    /// the test holds: the test reads the request frames and writes the replies, good and bad, itself.
    /// </summary>
    public class WelroNiaPortTests : IDisposable
    {
        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int fcntl(int fd, int cmd, int arg);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] static extern int close(int fd);

        readonly int master;
        readonly WelroNiaPort port;

        public WelroNiaPortTests()
        {
            // Opens the master read-write (2) and without making it the controlling terminal
            // (0x100), as these flags are on Linux.
            master = posix_openpt(2 | 0x100);
            // grantpt and unlockpt must both succeed before the slave end can be opened.
            Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
            // Non-blocking, so a read with nothing waiting returns at once and Receive can poll
            // against its deadline.
            fcntl(master, 4 /* F_SETFL */, 0x800 /* O_NONBLOCK */);
            string slave = Marshal.PtrToStringAnsi(ptsname(master));
            // Raw mode without echo, so the line discipline passes every byte through unchanged
            // and sends none back.
            Process.Start(new ProcessStartInfo("stty", "-F " + slave + " raw -echo") { UseShellExecute = false }).WaitForExit();
            port = new WelroNiaPort(3, slave);
            port.AssignMsgType(WelroNiaMsgType.WelroNia_9600);
            // Two seconds for each reply, so that no request of these tests times out unless meant to.
            port.nExtraRoundtripTimespan = 20000000L;
        }

        public void Dispose()
        {
            // The port is closed before the master, so it never sees its far end vanish while
            // still open.
            port.Close();
            port.Dispose();
            close(master);
        }

        /// <summary>The bytes the port sends within the given time, or the first count of them.</summary>
        byte[] Receive(int milliseconds, int count = int.MaxValue)
        {
            List<byte> bytes = new List<byte>();
            byte[] buffer = new byte[256];
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds && bytes.Count < count)
            {
                // On a non-blocking master with nothing waiting, read returns -1 and the loop adds
                // nothing; one read can take up to 256 bytes, so the result can run past count.
                int n = (int)read(master, buffer, (IntPtr)buffer.Length);
                for (int i = 0; i < n; i++)
                    bytes.Add(buffer[i]);
                Thread.Sleep(5);
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Layout: 0x5A start byte, frame format, tag (the request's message number), address, two
        /// bytes of 1, the four data bytes in host order (low byte first on the usual hosts), and a
        /// checksum.
        /// </summary>
        static byte[] Reply(byte format, byte tag, byte address, int data, bool goodChecksum = true)
        {
            byte[] reply = new byte[11];
            reply[0] = 0x5A;
            reply[1] = format;
            reply[2] = tag;
            reply[3] = address;
            reply[4] = 1;
            reply[5] = 1;
            BitConverter.GetBytes(data).CopyTo(reply, 6);
            int sum = 0;
            for (int i = 0; i < 10; i++)
                sum += reply[i];
            // The checksum is the negated sum of the ten bytes before it, so all eleven add up to
            // zero modulo 256: a sum of 0x1F3 gives 0x0D, and 0xF3 + 0x0D = 0x100. A bad checksum
            // is one more than that.
            reply[10] = (byte)(-sum + (goodChecksum ? 0 : 1));
            return reply;
        }

        void Send(params byte[][] frames)
        {
            foreach (byte[] frame in frames)
                write(master, frame, (IntPtr)frame.Length);
        }

        WelroNiaMsg Dequeue(int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            WelroNiaMsg msg;
            while ((msg = port.DequeueMessage()) == null && watch.ElapsedMilliseconds < milliseconds)
                Thread.Sleep(5);
            return msg;
        }

        [Fact]
        public void SendsOneRequestAtATimeAndPairsEachReplyWithIt()
        {
            Assert.True(port.IsOpen());
            // Queues two requests at once; the second has three extra bytes. The message numbers
            // rise.
            int first = port.EnqueueMessage(WelroNiaDeviceType.None, false, true, 7, 1, 2, 0x0A00, 0x01020304, null);
            int second = port.EnqueueMessage(WelroNiaDeviceType.None, false, false, 8, 1, 12, 0x55006000, 0, new byte[] { 9, 8, 7 });
            Assert.True(first >= 0 && second > first);

            byte[] request = Receive(100);
            int sum = 0;
            foreach (byte b in request)
                sum += b;
            // Traced from the call: 0xA5, format 2, message number, address 7, 1, 2, then 0x0A00
            // low byte first, then 0x01020304 low byte first, an extra-length byte of 0 and the
            // checksum, 16 bytes in all.
            Assert.Equal(16, request.Length);
            Assert.Equal(new byte[] { 0xA5, 2, (byte)first, 7, 1, 2, 0x00, 0x0A, 0, 0, 4, 3, 2, 1, 0 }, request.Take(15));
            // The whole request, checksum included, sums to zero in its low byte.
            Assert.Equal(0, sum & 0xFF);

            // Only the first request went out. The second is sent only after this reply has been
            // paired with the first.
            Send(Reply(2, (byte)first, 7, 0x12345678));
            WelroNiaMsg reply = Dequeue(500);
            Assert.Equal(first, reply.nMsgNr);
            Assert.Equal(7, reply.nRS485Address);
            Assert.Equal(1, reply.nOpcode);
            Assert.Equal(0x12345678, reply.nInputData);

            request = Receive(100);
            Assert.Equal(19, request.Length);
            // The extra-length byte 3 comes before the three extra bytes, which makes the second
            // frame 19 bytes long.
            Assert.Equal(new byte[] { 3, 9, 8, 7 }, request.Skip(14).Take(4));
        }

        [Fact]
        public void IgnoresAndCountsWhatIsNoValidReply()
        {
            int msgNr = port.EnqueueMessage(WelroNiaDeviceType.None, false, true, 7, 1, 1, 0, 0, null);
            Receive(100);
            // Reset after the request has gone out, so that only the bad input below is counted.
            port.nCongestionCharCount = 0;
            // Stray bytes, a bad checksum, a frame of another format, and a reply tagged for no
            // request in flight: none of these may complete the request.
            Send(new byte[] { 1, 2, 3 },
                Reply(2, (byte)msgNr, 7, 11, goodChecksum: false),
                Reply(12, (byte)msgNr, 7, 22),            // another frame format
                Reply(2, (byte)(msgNr + 1), 7, 33));      // a reply to no request in flight
            Assert.Null(Dequeue(300));
            Assert.True(port.nCongestionCharCount >= 4, "congestion " + port.nCongestionCharCount);

            Send(Reply(2, (byte)msgNr, 7, 44));
            // The request stayed in flight through the bad input, so a valid reply is still paired
            // with it.
            Assert.Equal(44, Dequeue(500).nInputData);
        }

        [Fact]
        public void MovesOnAfterAnUnansweredRequestAndDropsALateReply()
        {
            // No extra wait, so an unanswered request gives up after exactly
            // OneMessageRoundtripTime.
            port.nExtraRoundtripTimespan = 0;
            int unanswered = port.EnqueueMessage(WelroNiaDeviceType.None, false, true, 5, 1, 1, 0, 0, null);
            int next = port.EnqueueMessage(WelroNiaDeviceType.None, false, true, 6, 1, 1, 0, 0, null);
            // 20 ms is enough for only the first request; the second waits for the first to time
            // out.
            Assert.Equal(16, Receive(20).Length);
            Stopwatch watch = Stopwatch.StartNew();
            // The round-trip time is in ticks, and dividing by 10000 gives milliseconds; 100 ms is
            // added as margin.
            byte[] second = Receive((int)(port.OneMessageRoundtripTime() / 10000) + 100, 16);
            // The second request must not go out earlier than the timeout, less 30 ms of slack.
            Assert.True(watch.ElapsedMilliseconds >= port.OneMessageRoundtripTime() / 10000 - 30, "sent after " + watch.ElapsedMilliseconds + " ms");
            Assert.Equal(16, second.Length);
            Assert.Equal(6, second[3]);

            // The reply to the timed-out request arrives late and is dropped; only the reply to
            // the one in flight gets through.
            Send(Reply(2, (byte)unanswered, 5, 1), Reply(2, (byte)next, 6, 2));
            WelroNiaMsg reply = Dequeue(500);
            Assert.Equal(next, reply.nMsgNr);
            Assert.Null(port.DequeueMessage());
        }

        [Fact]
        public void ClearQueuesDropsWhatIsQueuedAndInFlight()
        {
            int inFlight = port.EnqueueMessage(WelroNiaDeviceType.None, false, true, 5, 1, 1, 0, 0, null);
            port.EnqueueMessage(WelroNiaDeviceType.None, false, true, 6, 1, 1, 0, 0, null);
            Assert.Equal(16, Receive(50).Length);
            // Drops both the request in flight and the one still queued.
            port.ClearQueues();
            Send(Reply(2, (byte)inFlight, 5, 1));
            Assert.Null(Dequeue(200));
            // The queued request is never sent.
            Assert.Empty(Receive(100));

            int after = port.EnqueueMessage(WelroNiaDeviceType.None, false, true, 7, 1, 1, 0, 0, null);
            // Message numbers keep counting past the dropped ones: the queued request took
            // inFlight + 1, so the next is higher still.
            Assert.True(after > inFlight + 1);
            Assert.Equal(7, Receive(100)[3]);
        }

        [Fact]
        public void QuietModeAddressReplyIsStoredForADeviceWhoseTypeWasCleared()
        {
            // The quiet-mode clear leaves the device's type None; the address it then reports still counts.
            port.AssignMsgType(WelroNiaMsgType.WelroNiaExtFrame_9600);
            WelroNia bus485 = new WelroNia(false);
            WelroNiaDevice device = new WelroNiaDevice("A2345C", WelroNiaDeviceType.None, port, 1, 1);
            Task<bool> set = Task.Run(() =>
                new WelroNiaSampler(bus485).SetQuietModeSerialNrAndReadRS485Address(WelroNiaSampler.aDevices(device), 30000000L, 30000000L - 1));
            byte[] request = Receive(1000, 16);
            Assert.Equal(14, request[5]);
            // Format 3, tagged with the request's own number from byte 2. The header address is
            // 0xFF, while the data holds 9.
            Send(Reply(3, request[2], 0xFF, 9));
            Assert.True(set.Result);
            // The stored address comes from the data, 9, not from the 0xFF in the header.
            Assert.Equal(9, device.cSensorsEntry.nRS485Address);
            WelroNiaSamplingTests.Terminate(bus485);
        }

        [Fact]
        public void OutputTailAdvancesWithEveryMessageAndItsExtraBytes()
        {
            // A port that cannot be opened still queues requests and does the timing arithmetic,
            // which makes the results independent of any device.
            WelroNiaPort closed = new WelroNiaPort(0, "/dev/no-such-port");
            Assert.False(closed.IsOpen());
            closed.AssignMsgType(WelroNiaMsgType.WelroNia_9600);
            long now = DateTime.UtcNow.Ticks;
            closed.EnqueueMessage(WelroNiaDeviceType.None, false, true, 1, 1, 1, 0, 0, null);
            long one = closed.OutputTailDateTime();
            closed.EnqueueMessage(WelroNiaDeviceType.None, false, true, 1, 1, 12, 0, 0, new byte[64]);
            long two = closed.OutputTailDateTime();
            // The first request moves the output tail about one message's time past now, within 10
            // ms (100000 ticks) either way.
            Assert.InRange(one - now, closed.OneMessageLocalTime() - 100000, closed.OneMessageLocalTime() + 100000);
            // 64 extra characters of 10 bits at 9600 baud.
            Assert.InRange(two - one, closed.OneMessageLocalTime() + 666000, closed.OneMessageLocalTime() + 668000);
            Assert.True(closed.CommandExecutionTime() > closed.FourMessagesRoundtripTime());
            Assert.True(closed.FourMessagesRoundtripTime() >= closed.OneMessageRoundtripTime());
            Assert.True(closed.OneMessageRoundtripTime() >= closed.OneMessageLocalTime());
            closed.ClearQueues();
            closed.Close();
            closed.Dispose();
        }
    }
}
