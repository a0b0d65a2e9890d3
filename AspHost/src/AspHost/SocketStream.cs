using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Mono.Unix.Native;
using App.IoPolling;

namespace AspHost
{
	internal class SocketStream : Stream
	{
		private readonly int socketHandle;
		private bool broken = false;
		private bool closed = false;
		private int preludeOffset=0;
		private byte[] prelude=null;
		private bool disposed = false;
		private readonly IntPtr secureHandle = System.IntPtr.Zero;

		internal SocketStream(int fd, long secureContext, byte[] initialData)
		{
			// Only a positive context is taken as a secure channel, and zero or negative means
			// plain socket I/O.
			if (secureContext > 0)
			{
				this.secureHandle = (System.IntPtr)secureContext;
			}
			this.socketHandle = fd;
			this.prelude = initialData;
		}

		public override bool CanRead
		{
			get
			{
				return !(broken || closed);
			}
		}

		public override bool CanWrite
		{
			get
			{
				return !(broken || closed);
			}
		}

		public override bool CanSeek
		{
			get
			{
				return false;
			}
		}

		public override bool CanTimeout
		{
			get
			{
				ThrowIfUnusable();
				return !(broken || closed);
			}
		}

		public override long Length
		{
			get
			{
				throw new NotSupportedException();
			}
		}

		public override long Position
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override int ReadTimeout
		{
			get
			{
				ThrowIfUnusable();
				long l = 0L;
				UnixSocketApis.GetReceiveTimeout(this.socketHandle, ref l);
				return (int)l;
			}
			set
			{
				ThrowIfUnusable();
				UnixSocketApis.SetReceiveTimeout(this.socketHandle, value);
			}
		}

		public override int WriteTimeout
		{
			get
			{
				ThrowIfUnusable();
				long l = 0L;
				UnixSocketApis.GetSendTimeout(this.socketHandle, ref l);
				return (int)l;
			}
			set
			{
				ThrowIfUnusable();
				UnixSocketApis.SetSendTimeout(this.socketHandle, value);
			}
		}

		/// <summary>
		/// 阻塞读取。
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			// An empty or out-of-range request returns 0 instead of throwing.
			if (count < 1 || offset + count > buffer.Length)
			{
				return 0;
			}
			IAsyncResult result = this.BeginRead(buffer, offset, count, null, null);
			return this.EndRead(result);
		}

		public override int ReadByte()
		{
			byte[] data = new byte[1];
			// A short or failed read gives -1, the end of the stream.
			if (Read(data, 0, 1) < 1) return -1;
			return data[0];
		}

		/// <summary>
		/// 开始异步读。
		/// </summary>
		public override IAsyncResult BeginRead(byte[] bytes, int offset, int count, AsyncCallback callback, object userStateObject)
		{
			ThrowIfUnusable();

			AsyncReadOperation op = new AsyncReadOperation(userStateObject);
			op.SetBuffer(bytes);
			op.SetOffset(offset);
			op.SetCount(count);
			op.SetCallback(callback);

			// 一次最多读取 count， 而不是全部读取，是一种流式读取。
			// 先返回预置的数据。
			if (this.prelude != null && preludeOffset < prelude.Length)
			{
				// copy bytes from buffer...
				int l = Math.Min(count, prelude.Length - preludeOffset);
				// Prelude bytes go to the offset, which then advances while the count of bytes
				// still wanted shrinks by l. For example, with offset 0, count 100 and 40 prelude
				// bytes left, 40 are copied, the offset becomes 40, 60 remain wanted and Total is
				// 40.
				Buffer.BlockCopy(prelude, preludeOffset, op.GetBuffer(), op.GetOffset(), l);
				this.preludeOffset += l;
				op.SetTotal(l);
				op.SetOffset(op.GetOffset() + l);
				op.SetCount(op.GetCount() - l);
				op.SetCompleted(true);
				((AutoResetEvent)op.AsyncWaitHandle).Set();
				if (callback != null)
				{
					callback.BeginInvoke(op, null, null);
				}
				return op;
			}

			if(this.secureHandle != IntPtr.Zero)
			{
				int p = 0;
				// A secure read retries up to 600 times with 15 ms sleeps, about 9 seconds, and
				// stops at the first nonzero result. A result still zero is returned as a
				// zero-byte read.
				for (int i = 0; i < 600; ++i)
				{
					p = UnixSocketApis.ReceiveBytesHandle(this.secureHandle, op.GetBuffer(), op.GetOffset(), op.GetCount());
					if (p != 0) break;
					System.Threading.Thread.Sleep(15);
				}
				op.SetTotal(p);
				op.SetOffset(op.GetOffset() + (p>0 ? p : 0));
				op.SetCount(op.GetCount() - (p > 0 ? p : 0));
				op.SetCompleted(true);
				// IsFailed marks a failed read, and a negative result also marks the stream
				// broken so that later calls throw.
				op.SetFailed((p < 0));
				if (p < 0)
				{
					broken = true;
				}

				((AutoResetEvent)op.AsyncWaitHandle).Set();
				if (callback != null)
				{
					callback.BeginInvoke(op, null, null);
				}
				return op;
			}

			if (!PollingService.RegisterRead(this.socketHandle, this.OnReadable, op, 30000))
			{
				broken = true;
				op.SetTotal(-1);
				op.SetCompleted(true);
				op.SetFailed(true);
				((AutoResetEvent)op.AsyncWaitHandle).Set();
				if (callback != null)
				{
					callback.BeginInvoke(op, null, null);
				}
				else
				{
					// Without a callback the failed registration is thrown, and with one the
					// callback gets a result whose total is -1.
					throw new Exception("SocketStream.BeginRead: Call AsyncWaitRead Error.");
				}
			}
			return op;
		}

		/// <summary>
		/// 等待异步读结束。
		/// </summary>
		public override int EndRead(IAsyncResult asyncResult)
		{
			AsyncReadOperation op = asyncResult as AsyncReadOperation;
			// Only AsyncReadOperation results are accepted, and anything else throws.
			if (!(asyncResult is AsyncReadOperation))
			{
				throw new ArgumentNullException("asyncResult");
			}
			AutoResetEvent waitHandle = asyncResult.AsyncWaitHandle as AutoResetEvent;
			if (waitHandle == null)
			{
				throw new Exception("'IAsyncResult.AsyncWaitHandle' is null.");
			}
			// A read finished inside BeginRead is already completed, so no wait is made on the
			// auto-reset handle.
			if (!op.IsCompleted)
			{
				waitHandle.WaitOne();
			}
			return op.GetTotal();
		}

		/// <summary>
		/// socket 可读事件。
		/// BeginRead 通过 PollingService.RegisterRead 异步传过来，
		/// 所以 EndRead 要等待 AsyncWaitHandle.Set 。
		/// </summary>
		private void OnReadable(LifecycleStage stage, object state)
		{
			AsyncReadOperation op = (AsyncReadOperation)state;
			// Any stage other than Open ends the read with -1 and marks the stream broken.
			if (stage != LifecycleStage.Open)
			{
				op.SetFailed(true);
				op.SetTotal(-1);
				broken = true;
			}
			else
			{
				int status = 0;
				int l;
				if (secureHandle == System.IntPtr.Zero)
				{
					l = UnixSocketApis.ReceiveBytes(this.socketHandle, op.GetBuffer(), op.GetOffset(), op.GetCount(), ref status);
				}
				else
				{
					// 暂时不考虑内存不足、write阻塞的情况。
					l = UnixSocketApis.ReceiveBytesHandle(this.secureHandle, op.GetBuffer(), op.GetOffset(), op.GetCount());
				}
				op.SetTotal(l);
				if (l < 0)
				{
					op.SetFailed(true);
					broken = true;
				}
			}
			op.SetCompleted(true);
			((AutoResetEvent)op.AsyncWaitHandle).Set();
			if (op.GetCallback() != null)
			{
				op.GetCallback().BeginInvoke(op, null, null);
			}
		}

		/// <summary>
		/// 阻塞写入。
		/// </summary>
		public override void Write(byte[] buffer, int offset, int count)
		{
			if (count < 1)
			{
				return;
			}
			this.EndWrite(this.BeginWrite(buffer, offset, count, null, null));
		}

		/// <summary>
		/// 使用 writev 一次性批量写入多个缓冲区，并等待写入结束。
		/// </summary>
		public void WriteBuffers(IList<BufferSegment> buffers)
		{
			this.EndWrite(this.BeginWriteBuffers(buffers, null, null));
		}

		public override void WriteByte(byte value)
		{
			byte[] data = new byte[] { value };
			this.Write(data, 0, 1);
		}

		/// <summary>
		/// 使用 writev 一次性批量写入多个缓冲区。
		/// </summary>
		public IAsyncResult BeginWriteBuffers(IList<BufferSegment> buffers, AsyncCallback callback, object state)
		{
			if (closed || disposed || broken || buffers == null)
			{
				if (broken)
				{
					throw new SocketException(10064);
				}
				else if (closed || disposed)
				{
					throw new ObjectDisposedException("Stream");
				}
				else if (buffers == null)
				{
					throw new ArgumentNullException("buffers");
				}
			}

			bool immediateCb = false;
			if (this.WriteVectorBuffers(buffers, ref immediateCb) < 0)
			{
				broken = true;
				throw new Exception();
			}

			AsyncOperation op = new AsyncOperation(state);
			op.Segments = buffers;
			op.SetCallback(callback);

			if( immediateCb )
			{
				op.SetCompleted(true);
				((AutoResetEvent)op.AsyncWaitHandle).Set();
				if (op.GetCallback() != null)
				{
					op.GetCallback().BeginInvoke(op, null, null);
				}
				return op;
			}

			if (!PollingService.RegisterWrite(this.socketHandle, this.OnVectorWritable, op, 30000))
			{
				op.SetFailed(true);
				op.SetCompleted(true);
				((AutoResetEvent)op.AsyncWaitHandle).Set();
				if (op.GetCallback() != null)
				{
					op.GetCallback().BeginInvoke(op, null, null);
				}
				return op;
			}
			return op;
		}

		/// <summary>
		/// 可写事件。
		/// </summary>
		private void OnVectorWritable(LifecycleStage stage, object state)
		{
			AsyncOperation op = (AsyncOperation)state;
			// Vector writes go on only at the Opening stage, and any other stage marks the
			// operation failed and the stream broken.
			if (stage != LifecycleStage.Opening)
			{
				broken = true;
				op.SetFailed(true);
			}
			else
			{
				bool finished = false;
				int l = this.WriteVectorBuffers(op.Segments, ref finished);
				// A partial write with no error registers again and returns without signalling, so
				// the handle is set only when everything is written, on error, or when
				// registration fails.
				if (l > -1 && !finished)
				{
					if (PollingService.RegisterWrite(this.socketHandle, this.OnVectorWritable, op, 30000))
					{
						// 继续写。
						return;
					}
					l = -1;
				}
				if (l < 0)
				{
					op.SetFailed(true);
				}
			}
			op.SetCompleted(true);
			((AutoResetEvent)op.AsyncWaitHandle).Set();
			if (op.GetCallback() != null)
			{
				op.GetCallback().BeginInvoke(op, null, null);
			}
		}

		/// <summary>
		/// 逐个缓冲区写向 SSL 客户端（零拷贝）。
		/// </summary>
		private int WriteSecureBuffers(IList<BufferSegment> b, ref bool finished)
		{
			int len = 0;
			foreach (BufferSegment p in b)
			{
				// Only positive lengths are summed, so the flag is set once w reaches that total.
				if (p.Count > 0) len += p.Count;
			}

			int w;

			{
				w = 0;
				for (int i = 0; i < b.Count; ++i)
				{
					BufferSegment p = b[i];
					if (p.Count < 1) continue;
					int r = UnixSocketApis.SendBytesHandle(this.secureHandle, p.Buffer, p.Offset, p.Count); // ssl write with zero-copying.
					if ( r < 1 )
					{
						// A zero TLS write returns the bytes written so far so the caller waits
						// for writability, and a negative one returns -1.
						finished = (w == len);
						if (r >= 0)
						{
							return w;
						}
						else
						{
							return -1;
						}
					}

					w += r;
					p.Count -= r;
					p.Offset += r;
					// The rest of the buffer is not written yet. Write it in the next round.
					if (p.Count > 0)
					{
						// Stepping i back retries the same segment, whose Count and Offset
						// were already moved by r.
						--i; // set i back to the uncompleted buffer.
					}
				}
				finished = (w == len);
				return w;
			}
		}

		private unsafe int WriteVectorBuffers(IList<BufferSegment> b, ref bool finished)
		{
			if (secureHandle!=IntPtr.Zero)
			{
				return this.WriteSecureBuffers(b,ref finished);
			}
			for (int i = 0; i < b.Count; ++i)
			{
				// Empty segments are removed from the caller's own list before the vector is
				// built.
				if (b[i].Count <= 0)
				{
					b.RemoveAt(i);
					--i;
				}
			}

			// Write array. The buffers stay pinned until writev returns.
			UnixSocketApis.IoVector[] iovs = new UnixSocketApis.IoVector[b.Count];
			GCHandle[] pins = new GCHandle[b.Count];
			int len = 0;

			// Build array.
			for (int i = 0; i < b.Count; ++i)
			{
				iovs[i] = default(UnixSocketApis.IoVector);
				{
					int n = b[i].Count > 0 ? b[i].Count : 0;
					iovs[i].Length = (UIntPtr)(uint)n; // iov_len
					len += n;
				}
				pins[i] = GCHandle.Alloc(b[i].Buffer, GCHandleType.Pinned);
				iovs[i].Base = (void*)((byte*)pins[i].AddrOfPinnedObject() + b[i].Offset);
			}

			int ret = 0; // No buffer.

			try
			{
				fixed (UnixSocketApis.IoVector* p = iovs)
				{
					ret = UnixSocketApis.WriteV(this.socketHandle, p, iovs.Length);
				}
			}
			finally
			{
				foreach (GCHandle pin in pins)
					pin.Free();
			}

			if (ret == 0) // No buffer.
			{
				return 0;
			}
			else if (ret >= len) // Write finish.
			{
				finished = true;
				return ret;
			}
			else if( ret > 0 ) // Write part.
			{
				// Written bytes are taken from segments in order. With segments of 10 and 20 and
				// ret 15, the first drops to 0 and the second keeps 15 with Offset advanced by 5.
				int nRemoved=ret;

				// Subtract bytes of written from the buffers.
				foreach( BufferSegment p in b )
				{
					if( p.Count==0 ) continue;
					int nCurrRemoved = nRemoved - p.Count;
					if (nCurrRemoved <= 0)
					{
						p.Count -= nRemoved;
						p.Offset += nRemoved;
						return ret;
					}

					p.Count = 0; // Set the base writing block finished.
					nRemoved = nCurrRemoved; // Go to the next writing blocks.
				}
				return ret;
			}
			else
			{
				Errno err = Stdlib.GetLastError();
				// An unset errno, EAGAIN, ENOENT and EINTR mean to try again after the next
				// writable event, and any other error returns -1.
				if (err == 0 || err == Errno.EAGAIN || err == Errno.ENOENT || err == Errno.EINTR)
				{
					// 稍后在可写事件中继续写。
					return 0;
				}
				return -1;
			}
		}

		/// <summary>
		/// 开始异步写。先直接写入，未写完的部分在可写事件中继续。
		/// </summary>
		public override unsafe IAsyncResult BeginWrite(byte[] bytes, int offset, int count, AsyncCallback callback, object userStateObject)
		{
			if (closed || disposed || broken || count < 1)
			{
				if (broken)
				{
					throw new SocketException(10064);
				}
				else if (closed || disposed)
				{
					throw new ObjectDisposedException("Stream");
				}
				else if (count < 1)
				{
					throw new ArgumentOutOfRangeException("count");
				}
			}

			fixed ( byte* pb = bytes )
			{
				byte* start = pb + offset;
				// The first write is tried directly, and only what remains goes to the polling
				// service.
				long w = this.secureHandle == IntPtr.Zero ? Syscall.write(this.socketHandle, start, (ulong)count) : UnixSocketApis.SendPointerHandle(this.secureHandle, start, 0, count); // ssl write with zero-copying.
				if (w > 0)
				{
					offset += (int)w;
					count -= (int)w;
				}
				if (w < 0)
				{
					Errno err = Stdlib.GetLastError();
					// EWOULDBLOCK and EINTR keep the stream usable and fall through to waiting,
					// while other errors mark it broken.
					if (err != Errno.EWOULDBLOCK && err != Errno.EINTR)
					{
						broken = true;
						throw new SocketException(10064);
					}
				}

				AsyncReadOperation op = new AsyncReadOperation(userStateObject);
				op.SetSecondBuffer(bytes);
				// The second offset and count hold what is left after the direct write. For
				// example, with offset 0 and count 100, a direct write of 30 stores offset 30 and
				// 70 remaining.
				op.SetSecondCount(count);
				op.SetSecondOffset(offset);
				op.SetCallback(callback);

				// When the direct write took everything, the operation completes before BeginWrite
				// returns.
				if (count < 1)
				{
					op.SetCompleted(true);
					((AutoResetEvent)op.AsyncWaitHandle).Set();
					if (op.GetCallback() != null)
					{
						op.GetCallback().BeginInvoke(op, null, null);
					}
				}
				else
				{
					if (!PollingService.RegisterWrite(this.socketHandle, this.OnWritable, op, 30000))
					{
						op.SetCompleted(true);
						op.SetFailed(true);
						((AutoResetEvent)op.AsyncWaitHandle).Set();
						if (op.GetCallback() != null)
						{
							op.GetCallback().BeginInvoke(op, null, null);
						}
					}
				}

				return op;
			}
		}

		/// <summary>
		/// 等待异步写结束。
		/// </summary>
		public override void EndWrite(IAsyncResult asyncResult)
		{
			// A failure is kept on the operation, for a write and for a vector write alike, and
			// thrown here once the write has ended.
			if (!asyncResult.IsCompleted)
			{
				asyncResult.AsyncWaitHandle.WaitOne();
			}
			AsyncReadOperation op = asyncResult as AsyncReadOperation;
			AsyncOperation vop = asyncResult as AsyncOperation;
			if ((op != null && op.IsFailed()) || (vop != null && vop.IsFailed()))
			{
				throw new SocketException(10054);
			}
		}

		/// <summary>
		/// socket 可写事件。
		/// BeginWrite 通过 PollingService.RegisterWrite 异步传过来，
		/// 所以 EndWrite 要等待 AsyncWaitHandle.Set 。
		/// </summary>
		private void OnWritable(LifecycleStage stage, object state)
		{
			AsyncReadOperation op = (AsyncReadOperation)state;
			if (stage != LifecycleStage.Opening)
			{
				broken = true;
				op.SetFailed(true);
			}
			else
			{
				int l = 0;
				if (secureHandle == System.IntPtr.Zero)
				{
					l = UnixSocketApis.SendBytes(this.socketHandle, op.GetSecondBuffer(), op.GetSecondOffset(), op.GetSecondCount());
				}
				else
				{
					// 暂时不考虑内存不足、write阻塞的情况。
					l = UnixSocketApis.SendBytesHandle(this.secureHandle, op.GetSecondBuffer(), op.GetSecondOffset(), op.GetSecondCount());
				}
				// A short send moves the offset and the count remaining by l and waits again, so EndWrite
				// returns only after the whole buffer is sent or the write fails.
				if (l > -1 && l < op.GetSecondCount())
				{
					// Returned value of 'write' may be less than requested. The rest of the buffer is sent later.
					// 因为某些未知原因，socket缓冲区可能暂时不能发送这么多数据。
					// 我们在这里继续发送余下的，而不是立刻交给用户逻辑让用户继续发。
					op.SetSecondOffset(op.GetSecondOffset() + l);
					op.SetSecondCount(op.GetSecondCount() - l);
					if (PollingService.RegisterWrite(this.socketHandle, this.OnWritable, op, 30000))
					{
						return;
					}
					else
					{
						l = -1;
					}
				}
				if (l < 0)
				{
					op.SetFailed(true);
				}
			}
			op.SetCompleted(true);
			((AutoResetEvent)op.AsyncWaitHandle).Set();
			if (op.GetCallback() != null)
			{
				op.GetCallback().BeginInvoke(op, null, null);
			}
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void Flush()
		{
		}

		public override void Close()
		{
			// Close only sets the flag, and nothing here releases the descriptor or the secure
			// handle.
			this.closed = true;
		}

		~SocketStream()
		{
			this.Dispose(false);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposed)
			{
				return;
			}
			// Dispose runs once, and after it ThrowIfUnusable makes later calls throw.
			disposed = true;
			closed = true;
			if (disposing)
			{
				GC.SuppressFinalize(this);
			}
		}

		private void ThrowIfUnusable()
		{
			if (disposed || closed)
			{
				throw new ObjectDisposedException(this.GetType().FullName);
			}
			if (broken)
			{
				throw new SocketException(10054);
			}
		}
	}
}
