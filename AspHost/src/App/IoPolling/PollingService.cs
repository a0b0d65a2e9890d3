/*
 * Chooses a single poller in the static constructor and exposes read and write registration
 * through it. On Unix, EpollPoller is used when UnixSocketApis.SockStream is 1, and PollPoller
 * otherwise. Elsewhere KqueuePoller is tried, with PollPoller as the fallback if its constructor
 * throws. RegisterRead and RegisterWrite map to the Open and Opening stages. Both return false
 * once ShutdownPoller has cleared the instance, which the code never recreates.
 */
using AspHost;

namespace App.IoPolling
{
    public static class PollingService
    {
        private static PollerBase _poller;

        public static void ShutdownPoller()
        {
            if (_poller != null)
            {
                _poller.Shutdown();
                _poller = null;
            }
        }

        static PollingService()
        {
            if (_poller != null)
                return;
            if (Platform.IsUnix())
            {
                if (UnixSocketApis.SockStream == 1)
                    _poller = new EpollPoller();
                else
                    _poller = new PollPoller();
            }
            else
            {
                try
                {
                    _poller = new KqueuePoller();
                }
                catch
                {
                    _poller = new PollPoller();
                }
            }
        }

        /// <summary>
        /// Shared millisecond clock, used both for registration deadlines and for sweep timing.
        /// </summary>
        public static long NowMs()
        {
            return Platform.NowMs();
        }

        /// <summary>
        /// 添加监视可以读的事件
        /// </summary>
        /// <param name="fd">sock 句柄</param>
        /// <param name="cb">回调函数</param>
        /// <param name="arg"></param>
        /// <param name="timeoutMs">超时时间（毫秒)最小设置为3000 (3秒)</param>
        public static bool RegisterRead(int fd, LifecycleChangedHandler cb, object arg = null, int timeoutMs = 30000)
        {
            return _poller != null && _poller.TryRegister(fd, LifecycleStage.Open, cb, arg, timeoutMs);
        }

        /// <summary>
        /// 添加监视可以写的事件
        /// </summary>
        /// <param name="fd">sock 句柄</param>
        /// <param name="cb">回调函数</param>
        /// <param name="arg"></param>
        /// <param name="timeoutMs">超时时间（毫秒)最小设置为3000 (3秒)</param>
        public static bool RegisterWrite(int fd, LifecycleChangedHandler cb, object arg = null, int timeoutMs = 30000)
        {
            return _poller != null && _poller.TryRegister(fd, LifecycleStage.Opening, cb, arg, timeoutMs);
        }
    }
}
