using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;

namespace App.IoPolling
{
	/// <summary>
	/// 使用系统调用 kqueue(BSD等) 进行socket事件侦听管理
	/// </summary>
	sealed partial class KqueuePoller : PollerBase
	{
		/// <summary>用于侦听的 kqueue 句柄，为 0 表示非启用状态</summary>
		private Int32 m_kqueue_fd;
		/// <summary>侦听事件代理集合</summary>
		private readonly Dictionary<Int32, PendingEntry> m_dicMyEvent = new Dictionary<Int32, PendingEntry>();
		/// <summary>上次检查超时的时间</summary>
		private Int64 m_updt = PollingService.NowMs();


		/// <summary>
		///  构造函数
		/// </summary>
		public KqueuePoller()
		{
			// kqueue returns a descriptor used by every later kevent call; the worker loop only
			// runs while this field is non-zero.
			m_kqueue_fd = kqueue();
			// A failed kqueue is thrown, so PollingService falls back to the poll poller.
			if (m_kqueue_fd < 0) throw new Exception("kqueue failure.");

			// Background thread so an outstanding kevent wait never keeps the process alive at
			// exit.
			new Thread(work)
			{
				IsBackground = true,
			}.Start();
		}
		/// <summary>
		///  查询 socket 是否有侦听事件
		/// </summary>
		/// <param name="socketid">socket id</param>
		/// <param name="EventType">类型，输出获取到的事件类型</param>
		/// <param name="callback">获取到事件后的回调</param>
		/// <param name="objectData">回调传递的自定义数据</param>
		/// <param name="timeOutMilliseconds">超时时效 毫秒，超时返回后清除该次侦听 (非最小值)</param>
		/// <returns>添加查询成功返回true，否则返回false</returns>
		internal override Boolean TryRegister(Int32 socketid, LifecycleStage EventType, LifecycleChangedHandler callback, Object objectData = null, Int32 timeOutMilliseconds = 30000)
		{
			// Timeouts below 3000 ms are raised to 3000, so the deadline is a lower bound rather
			// than exact.
			if (timeOutMilliseconds < 3000) timeOutMilliseconds = 3000;

			PendingEntry eventItem = new PendingEntry()
			{
				Callback = callback,
				State = objectData,
				Deadline = PollingService.NowMs() + timeOutMilliseconds,
			};

			lock (m_dicMyEvent)
			{
				// Dictionary.Add throws if the socket already has a pending entry, so a socket can
				// hold only one registration at a time.
				m_dicMyEvent.Add(socketid, eventItem);

				if (AddKevent(socketid, EventType)) return true;
				// Undo the dictionary entry when the kernel registration fails, so a failed call
				// leaves no state behind.
				m_dicMyEvent.Remove(socketid);
			}

			return false;
		}
		/// <summary>
		///  停止侦听 kqueue 事件
		/// </summary>
		internal override void Shutdown()
		{
			if (m_kqueue_fd == 0) return;

			// Setting the field to zero ends the loop in work after the current kevent wait of at
			// most 145 ms returns, and work then closes the descriptor.
			m_kqueue_fd = 0;
		}



		// 侦听事件线程过程
		private unsafe void work()
		{
			KEvent[] eventlist = new KEvent[25];

			// A 145 ms kevent timeout makes the loop wake regularly, so the stop flag and the
			// timeout scan are checked even without traffic.
			TimeSpec timeout = new TimeSpec
			{
				Seconds = (IntPtr)0,
				Nanoseconds = (IntPtr)145000000,
			};

			Int64 dt = PollingService.NowMs();
			Int32 kq = m_kqueue_fd;

			while (m_kqueue_fd != 0)
			{
				Int32 count;
				fixed (KEvent* v = eventlist)
				{
					count = kevent(kq, null, 0, v, 25, &timeout);
				}

				// kqueue 每次可自动移除事件, 如果变量 count 较小，可认为事件列表已经很久没有清除
				if (count < 10)
				{
					// A timeout scan is queued at most once per 200 ms from this loop;
					// checkTimeOut itself skips unless 2000 ms have passed.
					Int64 now = PollingService.NowMs();
					if (now - dt >= 200)
					{
						dt = now;
						ThreadPool.UnsafeQueueUserWorkItem(checkTimeOut, null);
					}
				}

				// A negative count is an error or interrupted call and is treated like an idle
				// wakeup.
				if (count == 0 || count < 0) continue;
				for (Int32 i = 0; i < count; ++i)
				{
					KEvent k = eventlist[i];
					// query removes the entry, so each registration fires its callback at most
					// once; an event for an unknown socket is ignored.
					var eventItem = query((Int32)(UInt32)k.Ident);
					if (eventItem == null) continue;

					// EOF is checked before the filter, so a peer close on a read or write filter
					// reports Unknown rather than Open or Opening.
					if ((k.Flags & (UInt16)KEventFlags.Eof) == (UInt16)KEventFlags.Eof)
					{
						eventItem.Outcome = LifecycleStage.Unknown;
					}
					else if (k.Filter == (Int16)KEventFilter.Read)
					{
						eventItem.Outcome = LifecycleStage.Open;
					}
					else if (k.Filter == (Int16)KEventFilter.Write)
					{
						eventItem.Outcome = LifecycleStage.Opening;
					}
					else
					{
						eventItem.Outcome = LifecycleStage.Unknown;
					}

					// Callbacks run on the thread pool so a slow handler never blocks the kevent
					// loop.
					ThreadPool.UnsafeQueueUserWorkItem(doCallback, eventItem);
				}
			}
			UnixSocketApis.Close(kq);
		}
		// 根据 socket id 查询侦听事件
		private PendingEntry query(Int32 id)
		{
			PendingEntry eventItem;

			lock (m_dicMyEvent)
			{
				if (!m_dicMyEvent.TryGetValue(id, out eventItem)) return null;
				// The entry is removed while still under the lock, so the event loop and the
				// timeout scan never both dispatch the same entry.
				if (eventItem != null) m_dicMyEvent.Remove(id);
			}

			return eventItem;
		}
		/// <summary>
		/// 事件回调方法
		/// </summary>
		/// <param name="state"></param>
		private static void doCallback(Object state)
		{
			var eventItem = (PendingEntry)state;
			if (eventItem.Callback == null) return;

			try
			{
				eventItem.Callback(eventItem.Outcome, eventItem.State);
			}
			catch { }
		}
		// 检查超时
		private void checkTimeOut(Object state)
		{
			if (m_dicMyEvent.Count < 1) return;

			Int64 dt = PollingService.NowMs();
			// Scans at most once every 2000 ms; with a 3000 ms minimum timeout, an entry may fire
			// up to about 2 s after its deadline.
			if (dt - m_updt < 2000) return;
			m_updt = dt;

			List<Int32> remove_list = new List<Int32>();

			lock (m_dicMyEvent)
			{
				foreach (Int32 id in m_dicMyEvent.Keys)
				{
					PendingEntry eventItem = m_dicMyEvent[id];
					if (eventItem == null) continue;
					if (m_updt < eventItem.Deadline) continue;

					remove_list.Add(id);
				}
			}

			if (remove_list.Count < 1) return;

			foreach (Int32 id in remove_list)
			{
				// query takes the entry out under the lock; if the event loop already took it, the
				// timeout is skipped and no second callback is sent.
				var eventItem = query(id);
				if (eventItem == null) continue;

				this.Remove(id);
				// Expiry is reported to the callback as Closed.
				eventItem.Outcome = LifecycleStage.Closed;
				ThreadPool.UnsafeQueueUserWorkItem(doCallback, eventItem);
			}
		}


		/// <summary>
		/// 自定义侦听事件管理类
		/// </summary>
		class PendingEntry
		{
			public LifecycleChangedHandler Callback;
			public Int64 Deadline;
			public Object State;
			public LifecycleStage Outcome = LifecycleStage.Unknown;
		}


		// 来自 libc
		[DllImport("libc", SetLastError = true)]
		unsafe static extern Int32 kevent(Int32 kq, KEvent* changelist, Int32 nchanges, KEvent* eventlist, Int32 nevents, TimeSpec* timeout);
		[DllImport("libc", SetLastError = true)]
		static extern Int32 kqueue();

		// kEvent 结构
		[StructLayout(LayoutKind.Sequential)]
		unsafe struct KEvent
		{
			public UIntPtr Ident;  /* identifier for this event */
			public Int16 Filter;  /* filter for event */
			public UInt16 Flags;  /* general flags */
			public UInt32 FilterFlags; /* filter-specific flags */
			public IntPtr Data;   /* filter-specific data */
			public void* UserData; /* opaque user data identifier */

		}
		// Event filter
		enum KEventFilter : Int16
		{
			Read = -1,
			Write = -2,
			Timer = -3,
			User = -4,
		}
		// External Flags
		[Flags]
		enum KEventFlags : UInt16
		{
			Add = 0x0001,
			Remove = 0x0002,
			Enable = 0x0004,
			Disable = 0x0008,
			OneShot = 0x0010,
			Clear = 0x0020,
			Error = 0x4000/* error, data contains errno */,
			Eof = 0x8000,
		}

		/// <summary>
		/// timespec 用于 kevent 的参数 timeout
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		struct TimeSpec
		{
			public IntPtr Seconds;   // seconds
			public IntPtr Nanoseconds;  // nanoseconds
		}

	}
}
