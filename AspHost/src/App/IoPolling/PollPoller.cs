/*
 * Watches sockets for readiness with POSIX poll and queues one callback per registration on the
 * .NET thread pool. TryRegister stores the callback and deadline in a dictionary keyed by
 * descriptor and appends a Pollfd to a compacted array whose first m_used_count slots are live. A
 * background thread polls that prefix with a 50 ms timeout. For each descriptor that fires, it
 * removes both the array slot and the dictionary entry before queueing the callback with the
 * outcome. About once a second it also sweeps idle slots, reporting expired registrations as
 * Closed and closing descriptors that have no registration.
 */
using Mono.Unix.Native;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;

namespace App.IoPolling
{
	/// <summary>
	/// 使用系统调用 poll(POSIX) 进行socket事件侦听管理
	/// </summary>
	sealed class PollPoller: PollerBase
	{
		/// <summary>最大侦听数, 由于此模块依次扫描集合查询 socket 可读写事况，所以此值不宜过大</summary>
		private const Int32 maxcount = 10240;
		/// <summary>可读事件</summary>
		private const PollEvents _readEvents = PollEvents.POLLIN | PollEvents.POLLRDNORM;
		/// <summary>可写事件</summary>
		private const PollEvents _writeEvents = PollEvents.POLLOUT;

		/// <summary>等待消息超时毫秒(非最小值)</summary>
		private const Int32 queryTimeOutMilliseconds = 30000;
		/// <summary>轮训侦听事件数组。
		/// poll 有自己的 events 和 revents, 不需要使用额外的变量作缓存; poll 可追踪事件变化，revents看注释说明
		/// </summary>
		private Pollfd[] m_pfds = new Pollfd[maxcount];
		/// <summary>数组实际使用数量</summary>
		private volatile UInt32 m_used_count;
		/// <summary>侦听事件代理集合。</summary>
		private readonly Dictionary<Int32, PendingEntry> m_dicMyEvent = new Dictionary<Int32, PendingEntry>();
		/// <summary>
		/// Set by Shutdown; the query thread leaves at its next check, after at most one 50 ms poll
		/// or 25 ms sleep.
		/// </summary>
		private Boolean m_stop;

		/// <summary>
		///  构造函数
		/// </summary>
		public PollPoller()
		{
			m_stop = false;
			new Thread(_threadQuery)
			{
				IsBackground = true,
			}.Start();
		}
		private void _threadQuery()
		{
			Int64 lastupdate = PollingService.NowMs();

			while (!m_stop)
			{
				UInt32 s;
				// Snapshot of the live prefix; entries appended after this read wait for the next
				// turn.
				lock (m_pfds) s = m_used_count;

				if (s < 1)
				{
					Thread.Sleep(25);
					continue;
				}

				Int32 ret = Syscall.poll(m_pfds, s, 50);
				// Once a second this turn becomes a sweep, which goes on even after a failed or
				// empty poll.
				Boolean needclear = (PollingService.NowMs() - lastupdate) >= 1000;
				if (needclear) lastupdate = PollingService.NowMs();

				if (ret < 0 && !needclear)
				{
					if (Stdlib.GetLastError() == Errno.EINTR) // 系统调用被 signal 中断
					{
						Thread.Sleep(15);
					}
					continue;
				}
				if (ret == 0 && !needclear) continue;
				// Scans backwards because RemoveFromPollFd moves the last live slot into the
				// removed index, and that slot has then already been visited.
				for (Int32 i = (Int32)s - 1; i >= 0; i--)
				{
					Pollfd pfd = m_pfds[i];
					Int32 id = pfd.fd;

					// Idle slots are examined only during a sweep.
					if (pfd.revents == 0 && needclear)
					{
						PendingEntry qe0;
						lock (m_dicMyEvent) m_dicMyEvent.TryGetValue(id, out qe0);
						if (qe0 == null)
						{
							// 如果既没有事件侦听，（也非超时）则从 poll 集合移除
							RemoveFromPollFd(i);
							UnixSocketApis.Shutdown(id, UnixSocketApis.ShutdownBoth);
							UnixSocketApis.Close(id);
							continue;
						}

						if (lastupdate <= qe0.Deadline) continue; // 还没超时

						// Expired: the slot and entry are removed and the callback gets Closed;
						// the socket itself is left open.
						RemoveFromPollFd(i);
						PendingEntry qe = query(id);
						qe.Outcome = LifecycleStage.Closed;
						ThreadPool.UnsafeQueueUserWorkItem(callback, qe);
						continue;
					}

					if (pfd.revents == 0) continue;
					PendingEntry qe1 = query(id);
					RemoveFromPollFd(i); // 不论有没有事件代理，只要有事件触发，就将其移除

					// A descriptor that fired but has no pending entry is shut down and closed.
					if (qe1 == null)
					{
						UnixSocketApis.Shutdown(id, UnixSocketApis.ShutdownBoth);
						UnixSocketApis.Close(id);
						continue;
					}

					// Read readiness is tested first, so a slot reporting both read and write
					// becomes Open; POLLERR or POLLHUP alone give Unknown.
					if (((Int32)pfd.revents & (Int32)PollEvents.POLLIN) == (Int32)PollEvents.POLLIN
					   || ((Int32)pfd.revents & (Int32)PollEvents.POLLRDNORM) == (Int32)PollEvents.POLLRDNORM
						)
					{
						qe1.Outcome = LifecycleStage.Open;
					}
					else if (((Int32)pfd.revents & (Int32)PollEvents.POLLOUT) == (Int32)PollEvents.POLLOUT)
					{
						qe1.Outcome = LifecycleStage.Opening;
					}
					else
					{
						qe1.Outcome = LifecycleStage.Unknown;
					}

					ThreadPool.UnsafeQueueUserWorkItem(callback, qe1);
				}
			}
		}
		/// <summary>
		/// 事件回调方法
		/// </summary>
		/// <param name="state"></param>
		private static void callback(Object state)
		{
			var qe = (PendingEntry)state;
			// Runs on the thread pool; a null callback is skipped and callback exceptions are
			// swallowed so they never leave the work item.
			if (qe.Callback == null) return;

			try
			{
				qe.Callback(qe.Outcome, qe.State);
			}
			catch { }
		}
		// 从 poll 列表结构删除侦听事件
		private void RemoveFromPollFd(Int32 idx)
		{
			lock (m_pfds)
			{
				// Out-of-range indexes are ignored.
				if (m_used_count < 1 || idx >= m_used_count) return;
				m_used_count--;

				// Swap-with-last keeps the live prefix contiguous: with 5 used and idx 1, slot 4
				// moves to 1, the count becomes 4 and slot 4 is cleared.
				if (idx < m_used_count) m_pfds[idx] = m_pfds[(Int32)m_used_count];

				m_pfds[m_used_count] = new Pollfd();
			}
		}

		/// <summary>
		///  添加查询 socket 事件侦听
		/// </summary>
		/// <param name="socketid">socket id</param>
		/// <param name="EventType">类型 Open 为读事件，Opening 为写事件</param>
		/// <param name="callback">获取到事件后的回调</param>
		/// <param name="objectData">回调传递的自定义数据</param>
		/// <param name="timeOutMilliseconds">超时时效 毫秒，超时返回后清除该次侦听 (非最小值)</param>
		/// <returns>添加查询成功返回true，否则返回false</returns>
		internal override Boolean TryRegister(Int32 socketid, LifecycleStage EventType, LifecycleChangedHandler callback, Object objectData = null, Int32 timeOutMilliseconds = 30000)
		{
			Int32 size = (Int32)m_used_count;
			// Refuses when the array is full or the id is 0, 1 or 2, the standard input, output
			// and error descriptors.
			if (size >= maxcount || socketid < 3) return false;

			// Timeouts are raised to at least 3000 ms; deadlines are checked only in the
			// once-a-second sweep, so a Closed callback can come about a second late.
			if (timeOutMilliseconds < 3000) timeOutMilliseconds = 3000;

			PendingEntry eventItem = new PendingEntry()
			{
				Callback = callback,
				State = objectData,
				Deadline = PollingService.NowMs() + timeOutMilliseconds,
			};

			lock (m_dicMyEvent)
			{
				//添加完毕后再释放锁
				if (!m_dicMyEvent.Keys.Contains(socketid))
				{
					// If the id already has a pending entry, that entry is kept and this callback
					// is not recorded.
					m_dicMyEvent.Add(socketid, eventItem);
				}
			}

			PollEvents et = _readEvents;
			// Opening selects write readiness; any other stage apart from default and Unknown
			// selects read.
			if (EventType == LifecycleStage.Opening)
			{
				et = _writeEvents;
			}
			else if (EventType == default(LifecycleStage) || EventType == LifecycleStage.Unknown)
			{
				return false;
			}
			Pollfd pfd = new Pollfd()
			{
				events = et,
				revents = 0,
				fd = socketid,
			};

			lock (m_pfds)
			{
				// Checked again under the lock, since other registrations may have filled the set.
				if (m_used_count >= maxcount) return false;
				m_pfds[m_used_count] = pfd;
				m_used_count++;
			}

			return true;
		}
		/// <summary>
		///  停止侦听
		/// </summary>
		internal override void Shutdown() { m_stop = true; }


		/// <summary>
		///  根据socket id,获取对应事件处理并删除字典对象
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		private PendingEntry query(Int32 id)
		{
			lock (m_dicMyEvent)
			{
				// Removes the entry as it returns it, so whichever of the event path or the sweep
				// claims it first is the only one to report it.
				if (!m_dicMyEvent.TryGetValue(id, out PendingEntry eventItem)) return null;
				m_dicMyEvent.Remove(id);
				return eventItem;
			}
		}
		// 自定义结构，存放回调和自定义数据
		private class PendingEntry
		{
			/// <summary>回调方法</summary>
			public LifecycleChangedHandler Callback;
			/// <summary>过期时间(不是最小值)</summary>
			public Int64 Deadline;
			/// <summary>自定义数据</summary>
			public Object State;
			/// <summary>侦听结果</summary>
			public LifecycleStage Outcome = LifecycleStage.Unknown;
		}
	}
}
