/*
 * Queues byte buffers for one client socket and writes them without blocking, through writev or,
 * when an SSL pointer is given, through a handle send. Write enqueues and, if no send job is
 * active, runs SendQueued on the caller's thread. A batch that cannot be fully written is handed
 * to PollingService, whose OnWritable callback resumes that same batch. Three int flags changed
 * with Interlocked coordinate this: sendState marks an active job, closeState blocks new writes
 * after Close, and notifyState lets the stop listener fire once, only after Close.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Mono.Unix;
using Mono.Unix.Native;
using App.IoPolling;

namespace AspHost {
	sealed class AsyncWriter
	{
		/// <summary>
		/// One queued slice of a caller's buffer; Offset and Remaining advance as bytes go out, and
		/// an entry with Remaining 0 is finished.
		/// </summary>
		[ StructLayout( LayoutKind.Sequential ) ]
		private class PendingWrite
		{
			public int Offset;
			public int Remaining;
			public byte[] Buffer;
		}
		//--------------------------------------------------
		int closeState; //用来避免在关闭数据发送时又开始发送线程; 1=禁止发送
		Action<AsyncWriter> onStopped; //数据发送出错或者发送中断事件
		Queue<PendingWrite> pending = new Queue<PendingWrite>( );
		/// <summary>
		/// 1 while a send job runs or waits on the poller, 0 when idle; only the caller that moves
		/// it from 0 to 1 enters SendQueued.
		/// </summary>
		int sendState;
		readonly int clientFd;
		/// <summary>
		/// Non-zero selects SendThroughHandle instead of writev.
		/// </summary>
		readonly IntPtr sslPtr = IntPtr.Zero;
		bool keepAlive;
		/// <summary>
		/// Set to 1 when RaiseStopped claims the notification; Close returns early once it is
		/// non-zero.
		/// </summary>
		int notifyState;
		/// <summary>
		/// Set when a send or poller registration fails, or the poller reports a stage other than
		/// Opening.
		/// </summary>
		bool stopped;
		int requestId;

		//--------------------------------------------------
		public AsyncWriter( int requestId, int client, IntPtr sslPtr, Action<AsyncWriter> onSendErrorListener )
		{
			RequestId = requestId;
			this.clientFd = client;
			this.sslPtr = sslPtr;
			this.onStopped = onSendErrorListener;
		}

		~AsyncWriter( )
		{
			this.onStopped = null;
			pending.Clear( );
		}
		//--------------------------------------------------
		public bool Write( byte[] b )
		{
			return Write( b, 0, b.Length, null, 0, 0 );
		}
		public bool Write( byte[] b, int offset, int count )
		{
			return Write( b, offset, count, null, 0, 0 );
		}
		/// <summary>
		/// Queues up to two slices, skipping null or empty ones. The first send runs on the
		/// caller's thread inside the lock, so other writers wait until it finishes or hands off to
		/// the poller.
		/// </summary>
		public bool Write( byte[] b, int offset, int count, byte[] b1, int offset1, int count1 )
		{
			// closeState is only ever 0 or 1, so comparing against -1 never swaps and this is an
			// atomic read.
			if ( Stopped || 1 == Interlocked.CompareExchange( ref closeState, 0, -1 ) )
			{
				return false;
			}
			lock ( pending )
			{
				if ( b != null && count > 0 )
				{
					PendingWrite q = new PendingWrite( );
					q.Buffer = b;
					q.Offset = offset;
					q.Remaining = count;
					pending.Enqueue( q );
				}
				if ( b1 != null && count1 > 0 )
				{
					PendingWrite q = new PendingWrite( );
					q.Buffer = b1;
					q.Offset = offset1;
					q.Remaining = count1;
					pending.Enqueue( q );
				}
				if ( 0 == Interlocked.CompareExchange( ref sendState, 1, 0 ) )
				{
					SendQueued( null );
				}
			}
			return true;
		}
		/// <summary>
		/// Queued data is still flushed and the listener fires after the last batch, or right away
		/// if nothing is queued or in flight.
		/// </summary>
		public void Close( bool keepAlive )
		{
			if ( 0 != Interlocked.CompareExchange( ref notifyState, 0, -1 ) )
			{
				return;
			}

			if ( 0 != Interlocked.CompareExchange( ref closeState, 1, 0 ) )
			{
				return;
			}
			this.keepAlive = keepAlive;
			lock ( pending )
			{
				if ( pending.Count > 0 )
				{
					if ( 0 == Interlocked.CompareExchange( ref sendState, 1, 0 ) )
					{
						SendQueued( null );
					}
					return;
				}
			}
			// An active job with an empty queue raises the stop itself when it ends, so only an
			// idle writer notifies here.
			if ( 0 == Interlocked.CompareExchange( ref sendState, 0, -1 ) )
			{
				RaiseStopped( true );
			}
		}
		/// <summary>
		/// notifyState guards entry and the listener is cleared afterwards, so it fires at most
		/// once. Before Close the guard is reset, so a later Close can still notify. Listener
		/// exceptions are swallowed.
		/// </summary>
		private void RaiseStopped( bool bAsync )
		{
			if ( 0 != Interlocked.CompareExchange( ref notifyState, 1, 0 ) )
			{
				return;
			}
			if ( null == onStopped || 0 == Interlocked.CompareExchange( ref closeState, 0, -1 ) )
			{
				Interlocked.Exchange( ref notifyState, 0 );
				return;
			}
			try
			{
				if ( bAsync )
				{
					// bAsync is true only when called from Close, keeping the listener off the
					// closing caller's thread.
					onStopped.BeginInvoke( this, null, null );
				}
				else
				{
					onStopped( this );
				}
			}
			catch
			{
			}
			finally
			{
				this.onStopped = null;
			}
		}
		//--------------------------------------------------
		public bool Draining
		{
			get
			{
				return 1 == Interlocked.CompareExchange( ref sendState, 0, -1 );
			}
		}
		public bool Stopped
		{
			get
			{
				return stopped;
			}
			private set
			{
				stopped = value;
			}
		}
		/// <summary>
		/// Reflects the flag given to Close, but is false after a send failure.
		/// </summary>
		public bool KeepAlive
		{
			get
			{
				return keepAlive && !Stopped;
			}
		}
		public int RequestId
		{
			get
			{
				return requestId;
			}
			private set
			{
				requestId = value;
			}
		}
		/// <summary>
		/// Writes the batch with one writev call. Returns bytes sent, 0 to retry later, or -1 on
		/// failure. On a partial write entries advance in order: Remaining 100 and 50 with 120 sent
		/// leaves the first at 0 and the second at Remaining 30, Offset +20. The emptied entry is
		/// dropped on the next call.
		/// </summary>
		unsafe int SendVectors( IList<PendingWrite> liq, ref bool bNeedExitJob )
		{
			for ( int j = 0; j < liq.Count; j++ )
			{
				if ( liq[ j ].Remaining < 1 )
				{
					liq.RemoveAt( j );
					j--;
				}
			}
			if ( liq.Count < 1 )
			{
				bNeedExitJob = true;
				return 0;
			}
			// The buffers stay pinned until writev returns.
			UnixSocketApis.IoVector[ ] vectors = new UnixSocketApis.IoVector[ liq.Count ];
			GCHandle[ ] pins = new GCHandle[ liq.Count ];
			int nNeedSend = 0;
			for ( int i = 0; i < liq.Count; i++ )
			{
				vectors[ i ] = default( UnixSocketApis.IoVector );
				int nLen = ( liq[ i ].Remaining > 0 ? liq[ i ].Remaining : 0 );
				vectors[ i ].Length = ( UIntPtr ) ( ulong ) nLen;
				nNeedSend += nLen;
				pins[ i ] = GCHandle.Alloc( liq[ i ].Buffer, GCHandleType.Pinned );
				vectors[ i ].Base = ( ( byte* ) pins[ i ].AddrOfPinnedObject( ) + liq[ i ].Offset );
			}
			int nSent;
			try
			{
				fixed ( UnixSocketApis.IoVector* pVectors = vectors )
				{
					nSent = UnixSocketApis.WriteV( clientFd, pVectors, vectors.Length );
				}
			}
			finally
			{
				foreach ( GCHandle pin in pins )
				{
					pin.Free( );
				}
			}
			// bNeedExitJob stays false, so SendQueued waits for writability.
			if ( nSent == 0 )
			{
				return 0;
			}
			if ( nSent >= nNeedSend )
			{
				bNeedExitJob = true;
				return nSent;
			}
			if ( nSent > 0 )
			{
				int nSended = nSent;
				foreach ( PendingWrite current in liq )
				{
					if ( 0 != current.Remaining )
					{
						int nRest = nSended - current.Remaining;
						if ( 0 >= nRest )
						{
							current.Remaining -= nSended;
							current.Offset += nSended;
							return nSent;
						}
						current.Remaining = 0;
						nSended = nRest;
					}
				}
				return nSent;
			}
			// These errno values count as a retry; anything else is a failure.
			Errno errno = Stdlib.GetLastError();
			switch (errno)
			{
				case 0:
				case Errno.EAGAIN:
				case Errno.ENOENT:
				case Errno.EINTR:
					return 0;
			}
			return -1;
		}
		/// <summary>
		/// Retries the same entry after a short send (i--). A send returning 0 stops early with the
		/// bytes sent so far; a negative one returns -1. bNeedExitJob is set only when every byte
		/// went out.
		/// </summary>
		private int SendThroughHandle( IList<PendingWrite> liq, ref bool bNeedExitJob )
		{
			int nTotal = 0;
			foreach ( PendingWrite q in liq )
			{
				if ( q.Remaining > 0 )
				{
					nTotal += q.Remaining;
				}
			}
			int nSuccessCount = 0;
			for ( int i = 0; i < liq.Count; i++ )
			{
				PendingWrite q = liq[ i ];
				if ( q.Remaining >= 1 )
				{
					int nSent = UnixSocketApis.SendBytesHandle( sslPtr, q.Buffer, q.Offset, q.Remaining );
					if ( nSent < 1 )
					{
						bNeedExitJob = ( nSuccessCount >= nTotal );
						if ( nSent >= 0 )
						{
							return nSuccessCount;
						}
						return -1;
					}
					nSuccessCount += nSent;
					q.Remaining -= nSent;
					q.Offset += nSent;
					if ( q.Remaining > 0 )
					{
						i--;
					}
				}
			}
			bNeedExitJob = ( nSuccessCount >= nTotal );
			return nSuccessCount;
		}
		//--------------------------------------------------
		private void SendQueued( IList<PendingWrite> liq )
		{
			// Batches are sent one after another in this loop, so a long run of them does not
			// deepen the stack.
			while ( true )
			{
				// With liq null a new batch of up to 512 entries is dequeued; a batch from
				// OnWritable is resumed first.
				if ( liq == null || liq.Count < 1 )
				{
					lock ( pending )
					{
						if ( pending.Count < 1 )
						{
							// Cleared under the lock, so a Write that queues after this check
							// starts a new job instead of leaving data unsent.
							Interlocked.Exchange( ref sendState, 0 );
							RaiseStopped( false );
							return;
						}
						liq = new List<PendingWrite>( );
						liq.Add( pending.Dequeue( ) );
					
						while ( pending.Count > 0 && liq.Count < 512 )
						{
							liq.Add( pending.Dequeue( ) );
						}
					}
				}
				bool bNeedExitJob = false;
				int nResult = ( sslPtr != IntPtr.Zero ? SendThroughHandle( liq, ref bNeedExitJob ) : SendVectors( liq, ref bNeedExitJob ) );
				if ( !bNeedExitJob && nResult >= 0 )
				{
					// The unfinished batch travels as callback state back to OnWritable; a failed
					// registration counts as a send error.
					bool bInvoke = PollingService.RegisterWrite( clientFd, OnWritable, liq, 10000 );
					if ( bInvoke )
					{
						return;
					}
					nResult = -1;
				}
				Stopped = ( nResult < 0 );
				if ( Stopped )
				{
					Interlocked.Exchange( ref sendState, 0 );
					RaiseStopped( false );
					return;
				}
				// Reaching here without error means the batch is done, so the next pass dequeues
				// more.
				if ( bNeedExitJob )
				{
					liq = null;
				}
			}
		}
		//---------------------------------------------------------

		void OnWritable( LifecycleStage eState, object obj )
		{
			// Any stage other than Opening ends the job as a failure; otherwise the registered
			// batch is resumed.
			if ( eState != LifecycleStage.Opening )
			{
				Stopped = true;
			}
			if ( Stopped )
			{
				Interlocked.Exchange( ref sendState, 0 );
				RaiseStopped( false );
				return;
			}
			SendQueued( obj as IList<PendingWrite> );
		}
		//-------------------------------------------------------
	}
}
