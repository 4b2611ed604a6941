/*
 * Tests the request services over UDP against a node 1 Drive on a free loopback port, made anew
 * for each test and disposed after it. Results, the callback given to OpenChannel, queues every
 * ServiceResponse, and Next hands them out in arrival order. Tests issue their requests first and
 * then consume results, so each assertion lines up with a request by position. Tests that need
 * exact timing or replayed frames answer through their own UdpClient and use drive.Answer only to
 * build the replies.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ALDARIO.Combivis.Base.Communication;
using Aldario.Com;
using DriveStandIn;
using Xunit;

namespace Aldario.Com.Tests
{
    /// <summary>
    /// A caller's callback that keeps every result in the order it came.
    /// </summary>
    class Results : IServicesCallback
    {
        public class Result
        {
            public ReqEntry Entry;
            public string Text;
            public int[] Data;
        }

        readonly BlockingCollection<Result> results = new BlockingCollection<Result>();

        /// <summary>
        /// Milliseconds the next callback takes, as a slow caller's would.
        /// </summary>
        public int Delay;

        public void ServiceResponse(ReqEntry rsp, string text, params int[] data)
        {
            // Only the first callback after Delay is set sleeps, since Delay is reset right after,
            // so a test can stall exactly one callback.
            Thread.Sleep(Delay);
            Delay = 0;
            results.Add(new Result { Entry = rsp, Text = text, Data = data });
        }

        public Result Next()
        {
            Result r;
            // Five seconds exceeds every channel timeout used here, at most 2000 ms, so a missing
            // callback fails the test instead of blocking it.
            Assert.True(results.TryTake(out r, 5000), "no callback");
            return r;
        }

        public int Count
        {
            get { return results.Count; }
        }
    }

    /// <summary>
    /// Each test has its own stand-in drive, node 1, on a free loopback port, and goes through the
    /// application's one Services.
    /// </summary>
    public partial class ServicesTests : IDisposable
    {
        readonly Drive drive = new Drive(0, 1);
        /// <summary>
        /// The one instance is shared by all tests, so each test closes the channels it opens.
        /// </summary>
        readonly Services services = ObleRexSingleton.ObleRex;
        readonly Results results = new Results();

        static ServicesTests()
        {
            // The tests wait on pool threads, and Services' timer keeps one busy: without spare
            // threads the line's receive callbacks wait for the pool to grow, past the timeout.
            ThreadPool.SetMinThreads(16, 16);
        }

        int Open(int timeout = 1000)
        {
            return services.OpenChannel("127.0.0.1", (ushort)drive.Port, timeout, results);
        }

        public void Dispose()
        {
            // Closing the Drive's socket ends its background receive loop.
            drive.Dispose();
        }

        Results.Result Ok()
        {
            Results.Result r = results.Next();
            Assert.Equal(0, r.Entry.result);
            return r;
        }

        [Fact]
        public void WrittenValueIsReadBackWithServiceMinusOneAndZero()
        {
            int ch = Open();
            // Without the byte argument, the write carries a 16-bit value, enough for -1234
            // (FB2E). 123456789 (075BCD15) needs the 32-bit form with the byte.
            services.ValueWriteRequest(ch, 1, 2, -1234, 0);
            services.ValueReadRequest(ch, 1, 2, 0);
            services.ValueWriteRequest(ch, 1, 3, 123456789, (byte)0, 0);
            services.ValueReadRequest(ch, 1, 3, (byte)0, 0);

            Ok();
            Assert.Equal(new[] { -1234 }, Ok().Data);
            Ok();
            Assert.Equal(new[] { 123456789 }, Ok().Data);
            services.CloseChannel(ch);
        }

        [Fact]
        public void UnknownAddressEndsInInvalidAddressInEveryErrorForm()
        {
            int ch = Open();
            // Address 99 is not in the table, so the four requests draw the four error forms: code
            // + EOT and IID + code + EOT for the reads, the same with NAK for the writes.
            services.ValueReadRequest(ch, 1, 99, 0);
            services.ValueReadRequest(ch, 1, 99, (byte)0, 0);
            services.ValueWriteRequest(ch, 1, 99, 5, 0);
            services.ValueWriteRequest(ch, 1, 99, 5, (byte)0, 0);

            for (int i = 0; i < 4; i++)
            {
                Results.Result r = results.Next();
                Assert.Equal(Services.ResultCode.errFUInvalAddr, r.Entry.result);
                Assert.Equal("(invalid address)", r.Entry.resultText);
            }
            services.CloseChannel(ch);
        }

        [Fact]
        public void ChannelsShareOneLineAndHonourTheLock()
        {
            Results other = new Results();
            int a = Open();
            int b = services.OpenChannel("127.0.0.1", (ushort)drive.Port, 1000, other);
            // Both channels name the same host and port, so they share one line object with a use
            // count of 2.
            IAldarioComChannel line = services.GetComObject(a);
            Assert.Same(line, services.GetComObject(b));
            Assert.Equal(2, line.InUseCount);

            Assert.True(services.LockChannel(a));
            Assert.False(services.LockChannel(b));
            services.ValueReadRequest(b, 1, 1, 0);
            // The refused request is reported through b's callback, with errChannelLocked.
            Assert.Equal(Services.ResultCode.errChannelLocked, other.Next().Entry.result);
            services.ValueReadRequest(a, 1, 1, 0);
            Ok();
            Assert.True(services.UnlockChannel(a));
            services.ValueReadRequest(b, 1, 1, 0);
            Assert.Equal(0, other.Next().Entry.result);

            // Node 2 does not answer, so a's request is still in flight when a is closed.
            services.ValueReadRequest(a, 2, 1, 0);
            services.ValueReadRequest(b, 1, 1, 0);
            // b's read, issued after a's unanswered node 2 read, must still complete once a is
            // closed, and the line stays open while b holds it.
            services.CloseChannel(a);
            Assert.Equal(0, other.Next().Entry.result);
            Assert.True(line.IsOpened);
            // A closed channel number returns -1 at once, as does one that was never opened.
            Assert.Equal(-1, services.ValueReadRequest(a, 1, 1, 0));
            services.ValueReadRequest(b, 1, 1, 0);
            Assert.Equal(0, other.Next().Entry.result);
            services.CloseChannel(b);
            Assert.False(line.IsOpened);
            Assert.Equal(-1, services.ValueReadRequest(b, 1, 1, 0));
            Assert.Equal(-1, services.ValueReadRequest(12345, 1, 1, 0));
        }

        [Fact]
        public void RequestsMadeAtOnceAreAnsweredOnceInOrder()
        {
            int ch = Open();
            int[] ids = new int[5];
            for (int i = 0; i < ids.Length; i++)
                ids[i] = services.ValueReadRequest(ch, 1, 1, (byte)0, i);

            for (int i = 0; i < ids.Length; i++)
            {
                Results.Result r = Ok();
                Assert.Equal(ids[i], r.Entry.transactionId);
                Assert.Equal(i, r.Entry.tag);
                Assert.Equal(drive.Parameters[1].Value, r.Data[0]);
            }
            // After all five arrived, 300 ms without a callback shows that none was reported
            // twice.
            Thread.Sleep(300);
            Assert.Equal(0, results.Count);
            services.CloseChannel(ch);
        }

        [Fact]
        public void NodeThatDoesNotAnswerEndsInTimeout()
        {
            // Node 2 gets no reply, because the Drive drops telegrams whose EOT-prefixed node
            // differs from its own; the 200 ms timeout keeps the wait short.
            int ch = Open(200);
            services.ValueReadRequest(ch, 2, 1, (byte)0, 0);

            Results.Result r = results.Next();
            Assert.Equal(Services.ResultCode.errTimeout, r.Entry.result);
            Assert.Equal("(timeout)", r.Entry.resultText);
            services.CloseChannel(ch);
        }

        [Fact]
        public void EncoderErrorsComeThroughTheCallback()
        {
            int ch = Open();
            // 99 is no process data service, and service 16 gets no values where the Drive expects
            // two 8-digit fields.
            services.ProcessDataReadRequest(ch, 1, 99, 0);
            services.ProcessDataWriteRequest(ch, 1, 16, 0);

            Assert.Equal(Services.ResultCode.errInvalidServiceEnc, results.Next().Entry.result);
            Results.Result r = results.Next();
            Assert.Equal(Services.ResultCode.errServiceParam, r.Entry.result);
            Assert.Equal("(invalid service parameter)", r.Entry.resultText);
            services.CloseChannel(ch);
        }

        [Fact]
        public void HostEndingIn255SendsToTheNode()
        {
            int ch = services.OpenChannel("127.0.0.255", (ushort)drive.Port, 1000, results);
            services.ValueReadRequest(ch, 1, 1, (byte)0, 0);

            Assert.Equal(drive.Parameters[1].Value, Ok().Data[0]);
            IAldarioComChannel line = services.GetComObject(ch);
            // Opening the already open line reports success and leaves it working; a second
            // channel to the same host then reuses it.
            Assert.True(line.Open());
            services.ValueReadRequest(ch, 1, 1, (byte)0, 0);
            Assert.Equal(drive.Parameters[1].Value, Ok().Data[0]);
            int other = services.OpenChannel("127.0.0.255", (ushort)drive.Port, 1000, results);
            Assert.Same(line, services.GetComObject(other));
            services.CloseChannel(other);
            services.CloseChannel(ch);
        }

        [Fact]
        public void RequestsFromTwoThreadsKeepTheirOwnFrames()
        {
            // Each round two threads queue 90 reads at once; a frame or reference that one thread
            // takes from the other's request ends in a wrong value or a timeout.
            for (int round = 0; round < 200; round++)
            {
                int ch = Open();
                ThreadStart requests = () =>
                {
                    // Each read's tag is its address, so a result is checked against
                    // drive.Parameters[tag] however the threads interleave. The values 1500, 100
                    // and -20 differ, so a swapped frame shows.
                    for (short address = 1; address <= 3; address++)
                        for (int i = 0; i < 15; i++)
                            services.ValueReadRequest(ch, 1, address, (byte)0, address);
                };
                Thread other = new Thread(requests);
                other.Start();
                requests();
                other.Join();

                for (int i = 0; i < 90; i++)
                {
                    Results.Result r = Ok();
                    Assert.Equal(drive.Parameters[r.Entry.tag].Value, r.Data[0]);
                }
                services.CloseChannel(ch);
            }
        }

        [Fact]
        public void AReplyThatComesAsItsRequestTimesOutIsReportedOnce()
        {
            using (UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                ushort port = (ushort)((IPEndPoint)peer.Client.LocalEndPoint).Port;
                // A request that never arrives fails the test after 5 s instead of hanging it.
                peer.Client.ReceiveTimeout = 5000;
                int ch = services.OpenChannel("127.0.0.1", port, 200, results);
                for (short address = 1; address <= 3; address++)
                    services.ValueReadRequest(ch, 1, address, (byte)0, address);

                // The first result's callback holds the line past the second request's timeout,
                // and the second reply comes while it does.
                results.Delay = 500;
                IPEndPoint from = null;
                // The peer plays the drive by hand, feeding each request to drive.Answer and
                // sending the reply itself, so the test decides when each answer arrives.
                byte[] answer = drive.Answer(peer.Receive(ref from));
                peer.Send(answer, answer.Length, from);
                answer = drive.Answer(peer.Receive(ref from));
                // Delays the second reply. With a 200 ms timeout and the first callback sleeping
                // 500 ms, the reply lands while that callback still runs.
                Thread.Sleep(100);
                peer.Send(answer, answer.Length, from);
                answer = drive.Answer(peer.Receive(ref from));
                peer.Send(answer, answer.Length, from);

                Assert.Equal(1, Ok().Entry.tag);
                // Only the tag is checked, not the result code: tag 2 must be reported exactly
                // once, whether by its reply or its timeout.
                Assert.Equal(2, results.Next().Entry.tag);
                Assert.Equal(3, Ok().Entry.tag);
                Thread.Sleep(300);
                Assert.Equal(0, results.Count);
                services.CloseChannel(ch);
            }
        }

        [Fact]
        public void LateOrDamagedFramesArePassedOver()
        {
            using (UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                ushort port = (ushort)((IPEndPoint)peer.Client.LocalEndPoint).Port;
                int ch = services.OpenChannel("127.0.0.1", port, 2000, results);
                services.ValueReadRequest(ch, 1, 1, (byte)0, 0);
                services.ValueReadRequest(ch, 1, 2, (byte)0, 0);

                IPEndPoint from = null;
                byte[] first = drive.Answer(peer.Receive(ref from));
                peer.Send(first, first.Length, from);
                byte[] second = drive.Answer(peer.Receive(ref from));
                byte[] damaged = (byte[])second.Clone();
                // Flipping the low bit of the last byte, the BCC, makes the block check fail.
                damaged[damaged.Length - 1] ^= 1;
                // The repeated first reply matches no pending request, and the damaged one fails
                // its check. Both must be passed over so the intact second reply still answers
                // request two.
                peer.Send(first, first.Length, from);
                peer.Send(damaged, damaged.Length, from);
                peer.Send(second, second.Length, from);

                Assert.Equal(drive.Parameters[1].Value, Ok().Data[0]);
                Assert.Equal(drive.Parameters[2].Value, Ok().Data[0]);
                services.CloseChannel(ch);
            }
        }
    }
}
