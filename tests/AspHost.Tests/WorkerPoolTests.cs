using System.Threading;
using App.IoPolling;
using Xunit;

namespace AspHost.Tests
{
    /// <summary>
    /// The pool that runs the site's requests, and whose queue the unload hands back.
    /// </summary>
    public class WorkerPoolTests
    {
        [Fact]
        public void DrainingTheQueueLeavesNoTaskCounted()
        {
            NativeWorkerPool pool = new NativeWorkerPool(ThreadPriority.Normal);
            ManualResetEvent release = new ManualResetEvent(false);
            CountdownEvent started = new CountdownEvent(2);
            // Two busy workers: further tasks then wait for the monitor to add a thread.
            pool.QueueItem(s => { started.Signal(); release.WaitOne(); }, null);
            Assert.True(SpinWait.SpinUntil(() => started.CurrentCount == 1, 5000));
            pool.QueueItem(s => { started.Signal(); release.WaitOne(); }, null);
            Assert.True(started.Wait(5000));
            pool.QueueItem(s => { }, "a");
            pool.QueueItem(s => { }, "b");

            Assert.Equal(new object[] { "a", "b" }, pool.DrainQueue());
            Assert.Equal(0, pool.QueuedCount());
            release.Set();
            pool.Destroy();
        }
    }
}
