/*
 * Checks the stage that PollPoller reports to a registered callback, using one end of a Unix
 * socket pair. The other end drives readiness by sending a byte or by staying silent until the
 * timeout.
 */
using System.Threading;
using App.IoPolling;
using Xunit;

namespace AspHost.Tests
{
    public class PollPollerTests
    {
        /// <summary>
        /// Registers fd with a callback that stores the reported stage and sets an event. timeoutMs
        /// goes to the poller, while waitMs only bounds how long the test waits for the callback.
        /// </summary>
        private static LifecycleStage Wait(PollPoller poller, int fd, LifecycleStage stage, int timeoutMs, int waitMs)
        {
            LifecycleStage seen = LifecycleStage.Unknown;
            ManualResetEvent done = new ManualResetEvent(false);
            Assert.True(poller.TryRegister(fd, stage, (result, state) => { seen = result; done.Set(); }, null, timeoutMs));
            Assert.True(done.WaitOne(waitMs));
            return seen;
        }

        [Fact]
        public unsafe void ReportsAReadableSocket()
        {
            int a = 0, b = 0;
            Assert.True(UnixSocketApis.CreateSocketPair(ref a, ref b));
            PollPoller poller = new PollPoller();
            try
            {
                // Before any data, an Opening registration is reported back as Opening. After b
                // sends one byte, an Open registration is reported as Open.
                Assert.Equal(LifecycleStage.Opening, Wait(poller, a, LifecycleStage.Opening, 5000, 3000));
                byte x = 1;
                UnixSocketApis.Send(b, &x, (System.IntPtr)1, 0);
                Assert.Equal(LifecycleStage.Open, Wait(poller, a, LifecycleStage.Open, 5000, 3000));
            }
            finally
            {
                // The poller is shut down before both descriptors are closed.
                poller.Shutdown();
                UnixSocketApis.Close(a);
                UnixSocketApis.Close(b);
            }
        }

        [Fact]
        public void ReportsATimeoutAsClosed()
        {
            int a = 0, b = 0;
            Assert.True(UnixSocketApis.CreateSocketPair(ref a, ref b));
            PollPoller poller = new PollPoller();
            try
            {
                // Nothing is ever sent, so the poller's 3000 ms timeout expires and the callback
                // reports Closed. The 10000 ms wait leaves margin beyond that.
                Assert.Equal(LifecycleStage.Closed, Wait(poller, a, LifecycleStage.Open, 3000, 10000));
            }
            finally
            {
                poller.Shutdown();
                UnixSocketApis.Close(a);
                UnixSocketApis.Close(b);
            }
        }
    }
}
