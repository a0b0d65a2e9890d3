/*
 * Registers and removes kqueue filters for one socket. AddKevent arms a one-shot read filter for
 * the Open stage or a write filter for the Opening stage, and Remove deletes both filters.
 */
using System;

namespace App.IoPolling
{
	sealed partial class KqueuePoller
	{
		/// <summary>
		///  添加一次性的 kevent 侦听: Open 为读事件，Opening 为写事件
		/// </summary>
		private unsafe Boolean AddKevent(Int32 socketid, LifecycleStage EventType)
		{
			KEvent k = new KEvent();
			k.Ident = (UIntPtr)(UInt32)socketid;
			if (EventType == LifecycleStage.Open) k.Filter = (Int16)KEventFilter.Read;
			else if (EventType == LifecycleStage.Opening) k.Filter = (Int16)KEventFilter.Write;
			else return false;
			// OneShot makes the kernel drop the filter after it fires once, so the socket must be
			// armed again for each later event.
			k.Flags = (UInt16)(KEventFlags.Add | KEventFlags.OneShot);
			return kevent(m_kqueue_fd, &k, 1, null, 0, null) == 0;
		}

		/// <summary>
		///  删除 socket 的读写侦听，忽略错误
		/// </summary>
		private unsafe void Remove(Int32 socketid)
		{
			KEvent k = new KEvent();
			k.Ident = (UIntPtr)(UInt32)socketid;
			k.Flags = (UInt16)KEventFlags.Remove;
			k.Filter = (Int16)KEventFilter.Read;
			// Each filter is deleted in its own call and the results are ignored, because deleting
			// a filter that is not registered fails.
			kevent(m_kqueue_fd, &k, 1, null, 0, null);
			k.Filter = (Int16)KEventFilter.Write;
			kevent(m_kqueue_fd, &k, 1, null, 0, null);
		}
	}
}
