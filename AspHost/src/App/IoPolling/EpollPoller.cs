/*
 * Waits on a Linux epoll descriptor for one-shot readiness of registered file descriptors and
 * hands each outcome to a callback on the thread pool. TryRegister stores a pending record in a
 * slot indexed by the descriptor and then arms the descriptor in epoll, trying a modify first and
 * an add second. A dedicated background thread runs EpollLoop; when an event arrives, it claims
 * the slot and queues the callback. A timeout sweep, queued from that loop when few events arrive,
 * shares the same slot array and reports expired descriptors as Closed. Each slot is taken with an
 * atomic exchange, so a registration's callback is queued at most once, by whichever of event or
 * timeout claims it first.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using Mono.Unix.Native;
using AspHost;

namespace App.IoPolling
{
    /// <summary>
    /// Instantiated by PollingService's static constructor on Unix when SockStream is 1.
    /// </summary>
    internal sealed class EpollPoller : PollerBase
    {
        /// <summary>
        /// Descriptor returned by epoll_create. Zero doubles as the stop flag: it ends EpollLoop
        /// and makes Shutdown do nothing.
        /// </summary>
        private int _epollFd;
        /// <summary>
        /// Indexed directly by descriptor number. A non-null slot means that descriptor has an
        /// armed registration waiting for its event or its timeout.
        /// </summary>
        private readonly PendingOperation[] _eventArray;  //存储有效fd的map. 总数为最大有效fd+10
        // EPOLLIN | EPOLLRDHUP | EPOLLONESHOT | EPOLLET
        private const uint EpollInOneShot = 0xC0002001u;
        // EPOLLOUT | EPOLLRDHUP | EPOLLONESHOT | EPOLLET
        private const uint EpollOutOneShot = 0xC0002004u;
        /// <summary>
        /// Count of occupied slots, updated with Interlocked. EpollLoop uses it to pick a 5000 ms
        /// wait when empty and 500 ms otherwise, and CheckTimeoutProc uses it to stop scanning
        /// early.
        /// </summary>
        private volatile int _eventArrayCount;
        /// <summary>
        /// Time of the last full timeout sweep. It limits CheckTimeoutProc to one scan per 2000 ms,
        /// although the sweep may be queued every 800 ms.
        /// </summary>
        private long _lastCheckTimeoutTicks = PollingService.NowMs();

        /// <summary>
        /// SetLastError keeps the errno of each call, so the code below can read it back to decide
        /// whether to retry.
        /// </summary>
        [DllImport("libc", EntryPoint = "epoll_create", SetLastError = true)]
        private static extern int epoll_create(int size);

        [DllImport("libc", EntryPoint = "epoll_ctl", SetLastError = true)]
        private static extern unsafe int epoll_ctl(int epfd, EpollControlOp op, int fd, EpollEventEntry* ev);

        [DllImport("libc", EntryPoint = "epoll_wait", SetLastError = true)]
        private static extern unsafe int epoll_wait(int epfd, EpollEventEntry* evt, int maxevents, int timeout);

        internal EpollPoller()
        {
            // The size argument only has to be above zero; the kernel treats it as a hint.
            _epollFd = epoll_create(5120);
            // A failed call returns -1. A result of 0 is also rejected, because 0 means the poller
            // is stopped.
            if (_epollFd < 1)
                throw new Exception("create epoll error!");

            // Slots run up to the process descriptor limit plus 10. TryRegister refuses any
            // descriptor beyond the array length.
            long totalArraySize = Platform.GetMaxFd() + 10L;
            _eventArray = new PendingOperation[totalArraySize];

            // The loop thread is already waiting when the constructor returns. As a background
            // thread it does not keep the process alive.
            new Thread(EpollLoop) {IsBackground = true, Priority = ThreadPriority.Highest}.Start(0);
        }

        ~EpollPoller()
        {
            // Closes the epoll descriptor when Shutdown was not called explicitly.
            Shutdown();
        }

        private unsafe void EpollLoop(object o)
        {
            const int epollsize = 128;
            // Up to 128 ready events are taken per epoll_wait call. Any further events stay queued
            // in the kernel for the next iteration.
            EpollEventEntry[] revts = new EpollEventEntry[epollsize];
            long checkTimeoutTicks = PollingService.NowMs();

            // Runs until Shutdown zeroes the descriptor. The flag is checked once per wait, so
            // exiting can lag by up to the wait timeout.
            while (_epollFd != 0)
            {
                int nfd;
                // Pinning lets the kernel write ready entries straight into the managed array.
                fixed (EpollEventEntry* p = revts)
                    nfd = epoll_wait(_epollFd, p, epollsize, _eventArrayCount < 1 ? 5000 : 500);
                // A return below 10, including timeouts and errors, is taken as a quiet moment to
                // queue the timeout sweep, at most once per 800 ms. For example, a wait that
                // returns 0 at 900 ms after the last queueing queues one.
                if (nfd < 10)
                {
                    long tks = PollingService.NowMs();
                    if (tks - checkTimeoutTicks >= 800)
                    {
                        checkTimeoutTicks = tks;
                        try
                        {
                            ThreadPool.UnsafeQueueUserWorkItem(CheckTimeoutProc, null);
                        }
                        catch
                        {
                        } //如果没有线程可用
                    }
                }
                // A negative result is a failed wait. If Shutdown zeroed the descriptor the loop
                // ends; otherwise it backs off 30 ms after EINTR and 500 ms after any other error,
                // then waits again.
                if (nfd < 0)
                {
                    var e = Stdlib.GetLastError();
                    if (_epollFd == 0)
                        break;
                    if (Errno.EINTR == e)
                        Thread.Sleep(30);
                    else
                        Thread.Sleep(500);
                }
                else if (nfd > 0)
                {
                    for (int i = 0; i < nfd; i++)
                    {
                        EpollEvents revents = (EpollEvents) revts[i].Events;
                        int fd = revts[i].Data.Fd;
                        // The switch compares the exact mask. In|HangUp (0x11), Out|ReadHangUp, or
                        // any mask carrying Error therefore falls to the default case and is
                        // reported as Unknown.
                        switch (revents)
                        {
                            case EpollEvents.In:
                            case EpollEvents.In | EpollEvents.ReadHangUp:
                                // Read readiness is reported as Open, the stage that RegisterRead
                                // passes in.
                                OnEndwork(fd, LifecycleStage.Open);
                                break;
                            case EpollEvents.Out:
                                // Write readiness is reported as Opening, the stage that
                                // RegisterWrite passes in.
                                OnEndwork(fd, LifecycleStage.Opening);
                                break;
                            default:
                                OnEndwork(fd, LifecycleStage.Unknown);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Arms a one-shot watch: Open selects read readiness, Opening selects write readiness, and
        /// any other stage is refused. Returns false when fd is out of range, already has a pending
        /// registration, or is rejected by epoll. On true, the callback is later queued at most
        /// once, with the event stage or Closed.
        /// </summary>
        internal override unsafe bool TryRegister(int fd, LifecycleStage et, LifecycleChangedHandler cb, object arg = null, int timeoutMs = 30000)
        {
            // Descriptor 0 is refused, as is any number with no slot in the array.
            if (fd == 0 || fd >= _eventArray.Length)
                return false;
            // Timeouts below 3000 ms are raised to 3000 ms, so a request for 500 gets a deadline 3
            // s away. Expiry is only noticed by the next sweep, which scans no more than every
            // 2000 ms.
            if (timeoutMs < 3000)
                timeoutMs = 3000;
            PendingOperation item = new PendingOperation
                {
                    Callback = cb,
                    Fd = fd,
                    State = arg,
                    DeadlineTicks = PollingService.NowMs() + timeoutMs
                };
            // Claiming the slot atomically rejects a second registration for the same fd while one
            // is pending, including one made from another thread.
            if (Interlocked.CompareExchange(ref _eventArray[fd], item, null) != null)
                return false;
            EpollEventEntry evt = new EpollEventEntry();
            evt.Data.Fd = fd;
            if (et == LifecycleStage.Open)
                evt.Events = EpollInOneShot;
            else if (et == LifecycleStage.Opening)
                evt.Events = EpollOutOneShot;
            else
            {
                // An unsupported stage releases the slot claimed above. The count has not been
                // raised yet, so it is left unchanged.
                Interlocked.Exchange(ref _eventArray[fd], null);
                return false;
            }
            // The count is raised before arming. Once epoll_ctl succeeds the event can be
            // delivered immediately, and FetchEvent will decrement the count.
            Interlocked.Increment(ref _eventArrayCount);
            Errno err;
            do
            {
                // Modify is tried first because a fired one-shot descriptor stays in the epoll set
                // in a disarmed state. EINTR and EAGAIN repeat the same call.
                if (epoll_ctl(_epollFd, EpollControlOp.Modify, fd, &evt) == 0)
                    return true;
                err = Stdlib.GetLastError();
            } while (err == Errno.EINTR || err == Errno.EAGAIN);
            // ENOENT means the fd is not in the set yet, so it is added. A zero errno is handled
            // the same way, and any other error goes to the cleanup below.
            if (err == Errno.ENOENT || err == 0)
            {
                do
                {
                    if (epoll_ctl(_epollFd, EpollControlOp.Add, fd, &evt) == 0)
                        return true;
                    err = Stdlib.GetLastError();
                } while (err == Errno.EINTR || err == Errno.EAGAIN);
            }
            // Undoes both the slot claim and the count increment, so a later registration of this
            // fd can succeed.
            Interlocked.Exchange(ref _eventArray[fd], null);
            Interlocked.Decrement(ref _eventArrayCount);
            return false;
        }

        /// <summary>
        /// Zeroes the stored descriptor before closing it, so the loop thread sees the stop flag
        /// once its wait returns. A second call does nothing.
        /// </summary>
        internal override void Shutdown()
        {
            if (_epollFd == 0)
                return;
            int epollFd = _epollFd;
            _epollFd = 0;
            Syscall.close(epollFd);
        }

        /// <summary>
        /// Takes and clears the slot in one atomic step. Only the caller that receives the non-null
        /// record decrements the count, so an event and a timeout racing on one fd deliver a single
        /// callback.
        /// </summary>
        private PendingOperation FetchEvent(int fd)
        {
            var item = Interlocked.Exchange(ref _eventArray[fd], null);
            if (item != null)
                Interlocked.Decrement(ref _eventArrayCount);
            return item;
        }

        /// <summary>
        /// Scans the slot array for registrations past their deadline, removes them from epoll, and
        /// reports them as Closed through the same OnEndwork path that events use.
        /// </summary>
        private unsafe void CheckTimeoutProc(object o)
        {
            // Reads the count atomically. A value is written only when the count is exactly -1.
            int count = Interlocked.CompareExchange(ref _eventArrayCount, 0, -1);
            if (count < 1)
                return;
            long tks = PollingService.NowMs();
            // A sweep run less than 2000 ms after the previous scan returns without scanning; for
            // example, one run at 1500 ms does nothing.
            if (tks - _lastCheckTimeoutTicks < 2000)
                return;
            _lastCheckTimeoutTicks = tks;
            foreach (PendingOperation loop in _eventArray)
            {
                if (loop == null)
                    continue;
                if (tks >= loop.DeadlineTicks)
                {
                    // The fd is removed from epoll before claiming its slot. If the loop thread
                    // already fetched the slot, OnEndwork returns without queuing anything.
                    epoll_ctl(_epollFd, EpollControlOp.Delete, loop.Fd, null);
                    OnEndwork(loop.Fd, LifecycleStage.Closed);
                }
                // Every occupied slot counts down the snapshot, so the scan stops after as many
                // entries as were registered when it began. With 3 pending fds it stops at the
                // third non-null slot.
                count--;
                if (count < 1)
                    break;
            }
        }

        /// <summary>
        /// Claims the registration, stores the outcome stage on it, and queues the callback to the
        /// thread pool, so callbacks never run on the epoll or sweep thread. Does nothing if the
        /// slot was empty or already claimed.
        /// </summary>
        private void OnEndwork(int fd, LifecycleStage et)
        {
            var item = FetchEvent(fd);
            if (item == null)
                return;
            item.Result = et;
            ThreadPool.UnsafeQueueUserWorkItem(OnEndworkHandler, item);
        }

        /// <summary>
        /// Runs on a pool thread. Exceptions from the callback are swallowed, and a thread abort is
        /// reset so the pool thread survives.
        /// </summary>
        private void OnEndworkHandler(object o)
        {
            var se = o as PendingOperation;
            if (se == null || se.Callback == null)
                return;
            try
            {
                se.Callback(se.Result, se.State);
            }
            catch (ThreadAbortException)
            {
                Thread.ResetAbort();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Per-registration record, held in the slot array from TryRegister until an event or
        /// timeout claims it. Result is set just before the callback is queued.
        /// </summary>
        private sealed class PendingOperation
        {
            public int Fd;
            public LifecycleChangedHandler Callback;
            /// <summary>
            /// Absolute deadline on the PollingService.NowMs clock, which the sweep compares
            /// against the same clock.
            /// </summary>
            public long DeadlineTicks;
            public object State;
            public LifecycleStage Result = LifecycleStage.Unknown;
        }

        /// <summary>
        /// Explicit offsets place the 64-bit data union right after the 4-byte mask, giving the
        /// packed epoll_event layout the kernel writes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct EpollEventEntry
        {
            [FieldOffset(0)] public uint Events;
            [FieldOffset(4)] public EpollData Data;
        }

        private enum EpollControlOp
        {
            Add = 1, /* Add a file descriptor to the interface.  */
            Delete = 2, /* Remove a file descriptor from the interface.  */
            Modify = 3, /* Change file descriptor epoll_event structure.  */
        }

        /// <summary>
        /// Every field starts at offset 0, so Fd reads the first 4 bytes of the 8-byte union that
        /// TryRegister filled in.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 8)]
        private struct EpollData
        {
            [FieldOffset(0)] public IntPtr RawHandle;
            [FieldOffset(0)] public int Fd;
            [FieldOffset(0)] public uint Value32;
            [FieldOffset(0)] public ulong Value64;
            [FieldOffset(0)] public long SignedValue64;
        }

        /// <summary>
        /// Bit values of the kernel EPOLL flags. EpollLoop compares ready masks against exact
        /// combinations of these values.
        /// </summary>
        [Flags]
        private enum EpollEvents : uint
        {
            In = 0x01,
            Priority = 0x02,
            Out = 0x04,
            ReadNormal = 0x40,
            ReadBand = 0x80,
            WriteNormal = 0x100,
            WriteBand = 0x200,
            Message = 0x400,
            Error = 0x008,
            HangUp = 0x010,
            ReadHangUp = 0x2000,
            OneShot = (1u << 30),
            EdgeTriggered = (1u << 31)
        }
    }
}
