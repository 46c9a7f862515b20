/*
 * Checks three shared pieces on their own: pool jobs and an event queue must survive jobs that
 * throw, a number generator must issue its upper bound before failing with a text error, and a
 * socket must report a packet with an empty body. Every wait has a timeout, so a hang fails the
 * test instead of blocking the run.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LansaLin.Sock;
using Xunit;

namespace LansaLin.Tests
{
    public class SharedPieceTests
    {
        [Fact]
        public void PoolJobs_ThatThrow_NeitherHangTheCallerNorStopTheQueue()
        {
            // Runs on a separate task so that Wait(5000) can tell a hang apart from a return.
            var jobs = Task.Run(() => PortThreadPoolMultiJob<int>.Enqueue2ThreadPool(PORT_THREAD_POOL_PRIORITY.MSG_BOX, n => throw new InvalidOperationException(), new[] { 1, 2 }));
            Assert.True(jobs.Wait(5000));

            var second = new ManualResetEventSlim();
            // The first item throws, and second is set only if item 2 still runs after that.
            var queue = new EventQueueThread<int>((n, remain) => { if (n == 1) throw new InvalidOperationException(); second.Set(); }, 1);
            queue.Enqueue(1);
            queue.Enqueue(2);
            Assert.True(second.Wait(5000));
            queue.Stop(5000);
        }

        [Fact]
        public void NumberGenerator_IssuesItsMaximum_AndItsFullErrorHasEnglishText()
        {
            var gen = new NumGenerator32(1, 3);
            Assert.Equal(new uint[] { 1, 2, 3 }, new[] { gen.NewNumber(), gen.NewNumber(), gen.NewNumber() });
            var full = Assert.Throws<LiveSamException>(() => gen.NewNumber());
            var culture = CultureInfo.CurrentUICulture;
            // English UI culture is set just for the text lookup and restored in finally, so later
            // tests on this thread keep their culture.
            CultureInfo.CurrentUICulture = new CultureInfo("en");
            try { Assert.NotEmpty(full.ErrorCode.Enum2String()); }
            finally { CultureInfo.CurrentUICulture = culture; }
        }

        [Fact]
        public void Socket_DeliversAnEmptyPacket_WhoseHeaderEndsTheChunk()
        {
            // Port 0 lets the system pick a free port, which is read back through LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var got = new ManualResetEventSlim();
            using var sock = new SingleSocket<SimpleSendQueue>("test", (IPEndPoint)listener.LocalEndpoint, e => { }, (tok, bytes) => got.Set());
            using var peer = listener.AcceptSocket();
            sock.StartReceive();
            // Five bytes: a token id and a zero four-byte length, so the packet has no body and
            // its header alone must end the chunk.
            peer.Send(new byte[] { (byte)TOKEN_ID.CHAT, 0, 0, 0, 0 });
            Assert.True(got.Wait(3000));
            listener.Stop();
        }
    }
}
