/*
 * Contract for the pollers PollingService picks: arm a one-shot descriptor watch with callback and
 * timeout, or shut down.
 */
namespace App.IoPolling
{
    internal abstract class PollerBase
    {
        internal abstract bool TryRegister(int fd, LifecycleStage et, LifecycleChangedHandler cb, object arg = null, int timeoutMs = 30000);
        internal abstract void Shutdown();
    }
}
