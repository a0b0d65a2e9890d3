/*
 * Runs queued callbacks on background threads it manages itself, guarding the queue with a native
 * pthread mutex and condition variable held in unmanaged memory. QueueItem enqueues under the
 * mutex and then does one of three things: wakes a waiting worker, starts one of the first two
 * Consumer threads directly, or starts the single 监视 thread that adds more workers while work
 * stays queued. Each Consumer pulls items through 出队, which blocks on the condition with a timeout
 * and lets an idle worker retire. Thread, waiter and task counters, read through Interlocked,
 * steer every wake-up decision. Destroy stops the loops, waits for all threads to leave, then
 * frees the native objects.
 */
using Mono.Unix.Native;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

namespace App.IoPolling
{
	/// <summary>
	/// 线程池底层实现，对应于 mono 的线程池以及内线协程。
	/// </summary>
	sealed class NativeWorkerPool
	{
		#region
		/// <summary>
		/// Library name used by every DllImport below; the mutex, condition-variable and clock
		/// functions all come from it.
		/// </summary>
		private const String libc = "libc";
		/// <summary>初始化并为互斥锁选择属性</summary>
		[DllImport(libc, SetLastError = true)]
		private static extern Int32 pthread_mutex_init(IntPtr mutex, IntPtr attr);
		/// <summary>加锁一个互斥锁</summary>
		[DllImport(libc, SetLastError = true)]
		[SuppressUnmanagedCodeSecurity]
		private static extern Int32 pthread_mutex_lock(IntPtr mutex);
		/// <summary>解除锁定一个互斥锁</summary>
		[DllImport(libc, SetLastError = true)]
		[SuppressUnmanagedCodeSecurity]
		private static extern Int32 pthread_mutex_unlock(IntPtr mutex);
		/// <summary>销毁一个互斥锁</summary>
		[DllImport(libc, SetLastError = true)]
		private static extern Int32 pthread_mutex_destroy(IntPtr mutex);

		/// <summary>初始化一个条件变量</summary>
		[DllImport(libc, SetLastError = true)]
		private static extern Int32 pthread_cond_init(IntPtr cond, IntPtr attr);
		/// <summary>等待条件变量</summary>
		[DllImport(libc, SetLastError = true)]
		[SuppressUnmanagedCodeSecurity]
		private static extern Int32 pthread_cond_wait(IntPtr cond, IntPtr mutex);
		/// <summary>等待条件变量在绝对时间内有信号</summary>
		[DllImport(libc, SetLastError = true)]
		[SuppressUnmanagedCodeSecurity]
		private static extern unsafe Int32 pthread_cond_timedwait(IntPtr cond, IntPtr mutex, AbsoluteTime* abstime);
		/// <summary>释放被阻塞的一个条件上的线程，至少线程有一个</summary>
		[DllImport(libc, SetLastError = true)]
		[SuppressUnmanagedCodeSecurity]
		private static extern Int32 pthread_cond_signal(IntPtr cond);
		/// <summary>允许所有在条件变量上阻塞的线程继续使用互斥体</summary>
		[DllImport(libc, SetLastError = true)]
		private static extern Int32 pthread_cond_broadcast(IntPtr cond);
		/// <summary>解除已经初始化的条件变量</summary>
		[DllImport(libc, SetLastError = true)]
		private static extern Int32 pthread_cond_destroy(IntPtr cond);

		/// <summary>得到时间</summary>
		[DllImport(libc, SetLastError = true)]
		[SuppressUnmanagedCodeSecurity]
		private static extern unsafe Int32 gettimeofday(TimeValue* tv, void* tz);
		#endregion


		// 任务队列
		private readonly Queue<WorkItem> m_taskQueue = new Queue<WorkItem>(2000);

		/// <summary>
		/// Number of running Consumer threads. It is incremented after each Start and decremented
		/// as each Consumer leaves.
		/// </summary>
		private Int32 m_thread_count;
		/// <summary>
		/// Number of threads inside 出队 that hold or wait on the condition; signals are sent only
		/// while it is above zero.
		/// </summary>
		private Int32 m_wait_count;
		/// <summary>
		/// Mirrors the length of m_taskQueue. It changes together with the queue while the mutex is
		/// held, but is read lock-free through Interlocked.
		/// </summary>
		private Int32 m_task_count;
		/// <summary>
		/// Ceiling that sets the monitor's sleep interval; the constructor sets it to twice the
		/// processor count plus one, e.g. 9 on four cores.
		/// </summary>
		private Int32 m_maxthread_count = 3;
		private volatile Boolean m_stop;
		/// <summary>
		/// Nonzero while a 监视 thread runs, so QueueItem starts at most one monitor at a time and
		/// Destroy waits for it to finish.
		/// </summary>
		private Int32 m_thread_locked; // 执行 Interlocked.CompareExchange 的时候赋值为 1; 否则为 0;
		/// <summary>工作线程数上限</summary>
		private const Int32 maxThreadCount = 256;
		/// <summary>条件变量结构占用的字节数</summary>
		private const Int32 condStructSize = 48;

		//互斥锁和条件变量
		private readonly IntPtr mutex = IntPtr.Zero;
		/// <summary>
		/// Unmanaged buffers for the pthread mutex and condition, allocated in the constructor and
		/// freed only by Destroy.
		/// </summary>
		private readonly IntPtr condition = IntPtr.Zero;
		/// <summary>
		/// Bytes allocated for the mutex: 24 with 4-byte pointers, 40 otherwise.
		/// </summary>
		private Int32 get_structsize() => IntPtr.Size <= 4 ? 24 : 40;

		//工作线程优先级
		private readonly ThreadPriority m_workThreadPriority = ThreadPriority.Normal;
		/// <summary>
		/// Picks each worker's wait timeout in 出队, where it is always used while the mutex is held.
		/// </summary>
		private readonly Random m_rnd = new Random();

		/// <summary>
		/// 构造函数。
		/// </summary>
		public NativeWorkerPool(ThreadPriority _priority)
		{
			//处理器线程数
			Int32 n = Environment.ProcessorCount;
			// Keeps the ceiling at least 3 even if the reported processor count is not positive.
			if (n < 1) n = 1;
			m_maxthread_count = n * 2 + 1;
			m_workThreadPriority = _priority;

			this.mutex = Marshal.AllocHGlobal(get_structsize());
			this.condition = Marshal.AllocHGlobal(condStructSize);
			Int32 num1 = pthread_mutex_init(this.mutex, IntPtr.Zero);
			Int32 num2 = pthread_cond_init(this.condition, IntPtr.Zero);
			// Either init returning nonzero is an error code, and construction then fails before
			// any thread exists.
			if (num1 != 0 || num2 != 0)
			{
				throw new Exception("Initial xSocket WorkThreadPool error.");
			}
			m_stop = false;
		}
		/// <summary>
		/// 释放工作线程池所有系统资源。
		/// </summary>
		public void Destroy()
		{
			// A second call, such as the finaliser's after an explicit Destroy, returns at once.
			if (m_stop) return;

			pthread_mutex_lock(this.mutex);
			m_stop = true;
			// Broadcast wakes every waiter so each one sees m_stop, and the objects are destroyed
			// only once the workers and the monitor have left.
			pthread_cond_broadcast(this.condition);
			pthread_mutex_unlock(this.mutex);
			// Spins in 10 ms steps until every Consumer has decremented m_thread_count and the
			// monitor has cleared m_thread_locked; CompareExchange with -1 serves as an atomic
			// read.
			while (Interlocked.CompareExchange(ref m_thread_count, 0, -1) > 0 || Interlocked.CompareExchange(ref m_thread_locked, 0, -1) != 0)
				Thread.Sleep(10);
			pthread_cond_destroy(this.condition);
			pthread_mutex_destroy(this.mutex);
			Marshal.FreeHGlobal(this.condition);
			Marshal.FreeHGlobal(this.mutex);
		}
		/// <summary>
		/// Finaliser path; the m_stop check in Destroy keeps the native objects from being released
		/// twice.
		/// </summary>
		~NativeWorkerPool() { this.Destroy(); }

		#region 查询任务数量
		/// <summary>
		/// Atomic read of the pending-task counter.
		/// </summary>
		public Int32 QueuedCount() { return Interlocked.CompareExchange(ref m_task_count, 0, -1); } // 返回剩余任务数量

		/// <summary>
		/// 得到将进入工作状态的任务，也可以视为线程池的任务队列
		/// </summary>
		public List<Object> DrainQueue()
		{
			// Unlocked early exit for the empty case; the count is checked again under the mutex.
			if (m_taskQueue.Count < 1) return null;

			// 队列加锁
			pthread_mutex_lock(mutex);
			try
			{
				if (m_taskQueue.Count < 1) return null;

				// Takes every pending item at once and returns only their state objects, so those
				// callbacks never run; the counter drops by the same number.
				WorkItem[] items = m_taskQueue.ToArray();
				m_taskQueue.Clear();
				Interlocked.Add(ref m_task_count, -items.Length);

				List<Object> lst = new List<Object>();
				foreach (WorkItem c in items) lst.Add(c.State);
				return lst;
			}
			finally
			{
				pthread_mutex_unlock(mutex);
			}
		}
		#endregion

		/// <summary>
		/// 配置工作线程。
		/// </summary>
		/// <param name="callback">回调</param>
		/// <param name="state">调用对象</param>
		public void QueueItem(WaitCallback callback, Object state)
		{
			if (callback == null) throw new ArgumentNullException("waitCallback");

			// 队列加锁
			if (pthread_mutex_lock(mutex) != 0)
			{
				throw new Exception("System.Threading.MyThreadPool/QueueUserWorkItem: pthread_mutex_lock error.");
			}
			try
			{
				//添加任务到任务队列
				WorkItem taskItem = new WorkItem();
				taskItem.Callback = callback;
				taskItem.State = state;
				// The enqueue happens under the mutex, so a worker blocked in 出队 sees the new
				// count when it wakes.
				this.EnqueueTask(taskItem);

				//有等待线程
				if (Interlocked.CompareExchange(ref m_wait_count, 0, -1) > 0)
				{
					//函数返回的时候会解锁
					return;
				}
				//线程数已达限制
				Int32 num = Interlocked.CompareExchange(ref m_thread_count, 0, -1);
				// Hard cap of 256 threads; beyond it the item waits for an existing worker.
				if (num >= maxThreadCount)
				{
					//函数返回的时候会解锁
					return;
				}

				//判断线程数是否小于上限值，
				//如果小于则创建一个线程。
				if (Interlocked.CompareExchange(ref m_thread_locked, 0, 0) != 0)
				{
					// A monitor is already running and will add workers while the queue stays
					// nonempty.
					return;
				}
				// From two workers on, growth is left to the monitor; the flag is set before it
				// starts so a concurrent caller cannot start a second one.
				if (num > 1)
				{//启用线程数大于1，创建控制监视线程
					Interlocked.Exchange(ref m_thread_locked, 1);
					new Thread(监视) { IsBackground = true }.Start();
					return;
				}

				// Only the first two workers, when the count is 0 or 1, are started directly here.
				Thread thread = new Thread(Consumer)
				{
					Priority = m_workThreadPriority,
					IsBackground = true,
				};
				thread.Start();
				Interlocked.Increment(ref m_thread_count);
			}
			finally
			{
				//解锁队列
				pthread_mutex_unlock(mutex);
				// After unlocking, wakes one waiter if both tasks and waiters exist; this is how
				// the early returns above hand the new item to a sleeping worker.
				释放线程();
			}
		}
		private void EnqueueTask(WorkItem item)
		{
			m_taskQueue.Enqueue(item);
			Interlocked.Increment(ref m_task_count);
		}
		/// <summary>
		/// Caller must hold the mutex. Returns null when the counter shows no task.
		/// </summary>
		private WorkItem TakeTask()
		{
			if (Interlocked.CompareExchange(ref m_task_count, 0, -1) < 1) return null;
			Interlocked.Decrement(ref m_task_count);
			return m_taskQueue.Dequeue();
		}

		private void Consumer()
		{
			while (!m_stop)
			{
				WorkItem item = 出队();
				// A null item means the worker timed out idle, the pool is stopping, or locking
				// failed; in each case the thread retires.
				if (item == null) break;
				try
				{
					item.Callback.Invoke(item.State);
				}
				catch (ThreadAbortException)
				{
					// Cancels the abort so the thread still reaches the decrement below.
					Thread.ResetAbort();
					break;
				}
				catch
				{
				}
			}
			// Balances the increment made when this thread started; Destroy waits for this count
			// to reach zero.
			Interlocked.Decrement(ref m_thread_count);
		}

		// 出队
		private WorkItem 出队()
		{
			// 队列加锁
			Int32 err = pthread_mutex_lock(mutex);
			if (err == -1) return null;

			// Marks this thread as a waiter for QueueItem and 释放线程 for as long as it stays in the
			// loop.
			Interlocked.Increment(ref m_wait_count);
			WorkItem callback = null;
			while (true)
			{
				if (Interlocked.CompareExchange(ref m_task_count, 0, -1) < 1 && !m_stop)
				{
					// Each wait lasts a random 3000–8999 ms, so idle workers reach their timeouts
					// at different moments.
					Int32 t = m_rnd.Next(3000, 9000);
					if ((err = pthread_cond_timedwait(condition, mutex, t)) != 0)
					{
						Errno e = (Errno)err;

						// 110: 网络服务器请求超时 ETIMEDOUT
						// 60: 操作超时 ETIMEDOUT
						if (e == Errno.ETIMEDOUT || e == Errno.ENOSTR)
						{
							// A timed-out wait with nothing queued ends the loop with a null
							// result, which retires the worker.
							if (Interlocked.CompareExchange(ref m_task_count, 0, -1) <= 0)
							{
								// 超时时间到
								break;
							}

							// 虽然线程(pthread_cond_timedwait失败)获得允许继续执行，
							// 但是在前面 if (Interlocked.CompareExchange(ref m_taskCount, 0, -1) < 1) 
							// 的判断中发现队列中并不存在项目，说明这种是虚假唤醒。
							// 重新阻塞等待通知，从if语句重新开始。避免了虚假唤醒的情况
							continue;
						}

						// Any other error from the wait also ends the loop with no item.
						break;
					}
				}

				// Checked after every wake-up, including the broadcast from Destroy.
				if (m_stop) break; // 已退出

				callback = null;
				// If another worker took the task first, the loop waits again.
				if ((callback = TakeTask()) != null) break;
			}

			pthread_mutex_unlock(mutex);

			Interlocked.Decrement(ref m_wait_count);

			// Passes the signal on to another waiter when tasks remain after this thread took its
			// item.
			释放线程();
			return callback;
		}

		private void 释放线程() // 解除一个被连接的线程
		{
			// Sends a signal only when work is queued and someone is waiting.
			if (Interlocked.CompareExchange(ref m_task_count, 0, -1) < 1) return; // 任务不为 0，表示有阻塞线程
			if (Interlocked.CompareExchange(ref m_wait_count, 0, -1) < 1) return;
			pthread_cond_signal(condition); // 发信号给一个阻塞的线程
		}
		/// <summary>
		/// 动态调整考虑因素:
		///     1.现有的线程数
		///     2.繁忙的线程数
		///     3.阻塞的任务数
		/// </summary>
		private void 监视()
		{
			while (!m_stop)
			{
				// Exits when no worker is left; the next QueueItem then starts workers again.
				Int32 tc = Interlocked.CompareExchange(ref m_thread_count, 0, -1);
				if (tc < 1) break;
				// Below the ceiling it checks every 300 ms; at or above it the interval grows with
				// ln(tc), e.g. about 2197 ms for 9 threads and 2996 ms for 20.
				Thread.Sleep(tc < m_maxthread_count ? 300 : (Int32)(Math.Log((Double)tc) * 1000) );

				// An empty queue ends the monitor.
				if (Interlocked.CompareExchange(ref m_task_count, 0, 0) < 1) break;
				// Waiting workers are woken instead of adding a thread.
				if (Interlocked.CompareExchange(ref m_wait_count, 0, 0) > 0)
				{
					pthread_cond_signal(condition);
					continue;
				}
				try
				{
					// The queue is backed up with no idle worker, so one more Consumer is started.
					Thread thread = new Thread(Consumer)
					{
						Priority = m_workThreadPriority,
						IsBackground = true,
					};
					thread.Start();
					Interlocked.Increment(ref m_thread_count);
				}
				catch
				{
					// A failed thread start is ignored and tried again on the next pass.
					;
				}
			}

			// Clearing the flag lets a later QueueItem start a new monitor.
			Interlocked.Exchange(ref m_thread_locked, 0); // 任务以空，进入对线程数的监控
		}

		/// <summary>
		/// 在当前时间的基础上等待指定毫秒数
		/// </summary>
		private static unsafe Int32 pthread_cond_timedwait(IntPtr cond, IntPtr mutex, Int32 milliseconds)
		{
			TimeValue tv = default(TimeValue);
			gettimeofday(&tv, null);
			// Turns the relative timeout into the absolute wall-clock deadline
			// pthread_cond_timedwait expects: 100 s, 250000 µs and 5000 ms give a total of 105250
			// ms, so 105 s and 250000000 ns.
			Int64 total = (Int64)tv.Seconds * 1000L + (Int64)tv.Microseconds / 1000L + milliseconds;
			Int64 sec = total / 1000L;
			Int32 ms = (Int32)(total - sec * 1000L);

			AbsoluteTime abstime = default(AbsoluteTime);
			abstime.Seconds = (IntPtr)sec;
			abstime.Nanoseconds = (IntPtr)(ms * 1000000);
			return pthread_cond_timedwait(cond, mutex, &abstime);
		}
		#region 嵌套结构


		/// <summary>
		///   Holds a callback delegate and the state for that delegate.
		/// </summary>
		private sealed class WorkItem
		{
			public WorkItem() { }

			public WaitCallback Callback;
			public Object State;
		}
		/// <summary>
		/// Laid out like timespec, with pointer-sized seconds and nanoseconds.
		/// </summary>
		struct AbsoluteTime
		{
			public IntPtr Seconds; // 秒
			public IntPtr Nanoseconds; // 纳秒
		}
		/// <summary>
		/// Laid out like the timeval that gettimeofday fills.
		/// </summary>
		struct TimeValue
		{
			public IntPtr Seconds;        // ssize_t  (象 int 类型一样的有符号类型) 
			public IntPtr Microseconds;      // suseconds_t (表示微秒数的有符号字整型) 
		}
		#endregion
	}
}
