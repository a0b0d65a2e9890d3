/*
 * Brokers HTTP requests from connection workers into an ExecuteHost built for one site's virtual
 * and physical path. Add gets a client uid from the ClientCollection, queues the request, and
 * starts a background thread only when one of the cClientSize slots can be taken. Each thread
 * drains the shared queue and hands every pack to the host. CreateApplication must run before Add,
 * or workers are closed at once. Unloading clears the clients, resets the slot count and tells the
 * BaseMessage. CanUnloadForUpdate uses the two timestamps, the queue and the clients to decide
 * whether a reload is allowed.
 */
using System;
using System.Text;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Diagnostics;

using System.Threading;
using System.Runtime.Remoting.Lifetime;
using zenneLio.Core;

namespace zenneLio
{
	/// <summary>
	/// Connection endpoints and parsed request line, copied field by field into Add_Pack; PostSize
	/// is not passed on by _AddPack_.
	/// </summary>
	public struct _RequestPack_
	{
		public long LocalNetAddress;
		public int LocalPort;
		public long RemoteNetAddress;
		public int RemotePort;
		public string Verb;
		public string TargetUrlPathAndPathInfo;
		public string QueryString;
		public string HttpProtocol;
		public byte[] RequestBytes;
		public bool KeepAlive;		
		public int PostSize;
	}

	public class zenneLioHostBroker : MarshalByRefObject
	{
		/// <summary>
		/// Keeps the worker with its uid so that a failed hand-off can close the worker and release
		/// the uid.
		/// </summary>
		private struct QfRequest
		{
			public BaseWorker w;
			public int uid;
			public _RequestPack_ pack;
		}

		const int cClientSize = 24;
		public string SiteName { get; private set; }
		private string _virtualPath = "/";
		private string _PhysicalPath = "/var/www/default";
		private BaseMessage _cMessage = null;
		/// <summary>
		/// Set to 1 only while UnloadApplication tears the host down; Add closes new workers while
		/// it is set.
		/// </summary>
		private long _lnUnloading = 0;
		private ClientCollection _cClients = null;
		private ExecuteHost _aspxhost = null;
		private long _lngCreTicks = CreSequence.Last2DaysSequence();
		/// <summary>
		/// Both timestamps are reset by CreateApplication, and this one also after each handled
		/// pack; CanUnloadForUpdate subtracts them from fresh CreSequence values.
		/// </summary>
		private long _lngLastReqTicks = CreSequence.Get_Tomorrow_Sequence();

		/// <summary>
		/// Count of free slots: TakeSlot decrements it, and an exiting drain loop or a failed
		/// thread start gives the slot back.
		/// </summary>
		private int _clientcout = cClientSize;
		private MRequest<QfRequest> qfRequest = new MRequest<QfRequest>();

		public zenneLioHostBroker(string siteName, string virtualPath, string physicsPath, BaseMessage reMsg)
		{
			this.SiteName = siteName;
			this._PhysicalPath = physicsPath;
			this._virtualPath = virtualPath;
			this._cClients = HostFactory.CreateClientCollection();
			this._cMessage = reMsg;
		}

		/// <summary>
		/// A null lease lets the remoting object live until its domain unloads.
		/// </summary>
		public override object InitializeLifetimeService() { return null; }

		/// <summary>
		/// If any wiring step throws, the partly built host is unloaded, the field is cleared and
		/// the exception is rethrown, so extensions are registered only on success.
		/// </summary>
		public void CreateApplication()
		{
			this._lngLastReqTicks = CreSequence.Get_Tomorrow_Sequence();
			this._lngCreTicks = CreSequence.Last2DaysSequence();
			try
			{
				this._aspxhost = HostFactory.CreateExecuteHost(this._virtualPath, this._PhysicalPath) as ExecuteHost;
				this._aspxhost.SetClients(this._cClients);
				this._aspxhost.SetMsgObject(this);
				this._aspxhost.Get_HttpRuntime().UnhandledException +=
							new UnhandledExceptionEventHandler(OnAppDomainUnhandledException);
			}
			catch
			{
				if (this._aspxhost != null)
				{
					this._aspxhost.Unload_All_HttpRuntime();
				}
				this._aspxhost = null;
				throw;
			}
			this._cMessage.RegAspxExts(this.SiteName, get_aspxExtList());
		}

		/// <summary>
		/// 取得一个值来说明进程是否可以被升级重载。
		/// </summary>
		public bool CanUnloadForUpdate
		{
			get
			{
				long unUnloadMinutes = CreSequence.Last2DaysSequence() - this._lngCreTicks;
				long unWorkingSeconds = CreSequence.Get_Tomorrow_Sequence() - this._lngLastReqTicks;
				if (this._aspxhost == null)
				{
					return false;
				}
				// With the creation difference at 90000, the idle difference at 40000, an empty
				// queue and Get_NextUsablePoint at 0, the result is true. With the creation
				// difference at 50000, the result is false unless this first rule matched.
				if (this._clientcout < 2 && unWorkingSeconds > 30000)
				{
					return true;
				}
				if ((unUnloadMinutes < 82800) || (unWorkingSeconds < 30000))  //23小时 
				{
					return false;
				}
				if (this.qfRequest.Count() > 0 || this._cClients.Get_NextUsablePoint() > 0)
				{
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// GetBaseException returns the exception itself when there is no inner one, so the base
		/// section then repeats the top section.
		/// </summary>
		private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			string strEnter = Environment.NewLine;
			Exception ex = (Exception)e.ExceptionObject;
			StringBuilder sb = new StringBuilder();

			sb.AppendFormat("================= Aspx_Domain_UnhandledException ============={0}", strEnter);
			sb.AppendFormat("Exception type: {0}{1}", ex.GetType().ToString(), strEnter);
			sb.AppendFormat("Sender: {0}, Sender TypeName: {1}" + strEnter, sender.ToString(), sender.GetType().Name);
			sb.AppendFormat("Exception Source: {0}, TargetSite Name: {1}" + strEnter, ex.Source, ex.TargetSite.Name);
			sb.AppendFormat("Message is:" + strEnter + "{0}" + strEnter, ex.Message);
			sb.AppendFormat("StackTrace is:{1}{0}" + strEnter, ex.StackTrace, strEnter);
			sb.AppendFormat("*** IsTerminating: {0}" + strEnter + strEnter, e.IsTerminating);

			Exception exInner = ex.InnerException;
			Exception exBase = ex.GetBaseException();
			if (exInner != null)
			{
				sb.Append(strEnter);
				sb.AppendFormat("InnerException Source:{0}, TargetSite Name:{1}" + strEnter, exInner.Source, exInner.TargetSite.Name);
				sb.AppendFormat("InnerException message:{0}" + strEnter, exInner.Message);
				sb.AppendFormat("InnerException's additional information:{0}" + strEnter, exInner.ToString());
			}
			if (exBase != null)
			{
				sb.AppendFormat("BaseException Source:{0}, TargetSite Name:{1}" + strEnter, exBase.Source, exBase.TargetSite.Name);
				sb.AppendFormat("BaseException message:{0}" + strEnter, exBase.Message);
				sb.AppendFormat("Exception's additional information:{0}" + strEnter, exBase.ToString());
			}
			sb.AppendFormat(strEnter);
			this.WriteSysLog(sb.ToString());
		}

		private ArrayList get_aspxExtList()
		{
			return _aspxhost.Get_AspxExtList();
		}
		
		/// <summary>
		/// The uid is taken before the request is queued, and a negative uid closes the worker. The
		/// request is queued before a slot is tried, so any thread holding a slot can see it.
		/// </summary>
		public void Add(BaseWorker worker, _RequestPack_ argPack)
		{
			if (this._lnUnloading == 1 || this._aspxhost == null)
			{
				worker.Close();
				return;
			}
			int cuid = GetClientUid(worker);
			if (cuid < 0)
			{
				worker.Close();
				return;
			}
			var qf = new QfRequest()
			{
				w = worker,
				uid = cuid,
				pack = argPack,
			};
			this.qfRequest.Enqueue(qf);

			// A slot is taken atomically; when no slots remain the request stays queued for an
			// already running worker thread to drain.
			if (!TakeSlot()) return;

			try
			{
				Thread th = new Thread(new ThreadStart(Thd_Execute));
				th.IsBackground = true;
				th.Start();
			}
			catch
			{
				// The slot is returned when the thread can't start.
				Interlocked.Increment(ref this._clientcout);
			}
		}

		/// <summary>
		/// With 0 free slots the decrement gives -1, the increment restores 0 and false is
		/// returned.
		/// </summary>
		private bool TakeSlot()
		{
			if (Interlocked.Decrement(ref this._clientcout) >= 0) return true;
			Interlocked.Increment(ref this._clientcout);
			return false;
		}

		private void Thd_Execute() 
		{			
			do
			{
				while (this.qfRequest.Count() >=1)
				{
					try
					{
						QfRequest qf;
						// A failed dequeue or a bad entry ends the inner loop, and the slot is
						// then returned.
						if (!this.qfRequest.TryDequeue(out qf) || qf.uid < 0 || qf.w == null)
						{
							break;
						}
						_AddPack_(qf);
						// This marks the last activity that CanUnloadForUpdate measures idle time
						// from.
						this._lngLastReqTicks = CreSequence.Get_Tomorrow_Sequence();
					}
					catch (Exception)
					{
						break;
					}				
				}
				// The slot is given back before the queue is checked again. If a request arrives
				// in that gap, either this loop or Add gets the slot.
				Interlocked.Increment(ref this._clientcout);
				// A request queued after the queue was seen empty, while Add found no slot, is
				// drained here.
			} while (this.qfRequest.Count() >= 1 && TakeSlot());
		}

		/// <summary>
		/// When the host is gone or rejects the pack, the worker is closed and its uid is released
		/// through Client_CallBack.
		/// </summary>
		private void _AddPack_(QfRequest p)
		{
			if (this._aspxhost == null)
			{
				p.w.Close();
				ClosedClient(p.uid);
				return;
			}
			try
			{
				this._aspxhost.Add_Pack(p.uid, 
				    p.pack.LocalNetAddress, 
				    p.pack.LocalPort, 
				    p.pack.RemoteNetAddress, 
				    p.pack.RemotePort, 
				    p.pack.Verb, 
				    p.pack.TargetUrlPathAndPathInfo, 
				    p.pack.QueryString, 
				    p.pack.HttpProtocol, 
				    p.pack.RequestBytes, 
				    p.pack.KeepAlive);
			}
			catch (Exception)
			{
				p.w.Close();
				ClosedClient(p.uid);
			}
		}

		/// <summary>
		/// Threads that are still draining will later add their slots back to the reset count.
		/// </summary>
		private void ClearClientCollection()
		{
			this._cClients.ClearCurrentClient();
			this._clientcout = cClientSize;
		}

		private int GetClientUid(BaseWorker w)
		{
			return this._cClients.Get_ClientUid(w);
		}

		private void ClosedClient(int uid)
		{
			this._cClients.Client_CallBack(uid);
		}

		public bool AspxAppHostNull
		{
			get
			{
				return this._aspxhost == null;
			}
		}

		#region UnloadHostSelf
		/// <summary>
		/// Runs when the host unloads itself. The server is told before the reference is dropped.
		/// </summary>
		internal void OnHostSelfUnload(AspxHost host)
		{
			ClearClientCollection();
			this._cMessage.AppHostUnloaded(this.SiteName, this);
			if (this._aspxhost != null)
			{
				this._aspxhost = null;
			}
		}
		#endregion

		#region App Unload
		/// <summary>
		/// 卸载jxAspx应用程序域
		/// </summary>
		public void UnloadApplication(bool SendmsgToHostServer)
		{
			// String literals are interned, so every call locks the same instance and unloads run
			// one at a time.
			Object padlock = "_____LockAppUnload_____";
			System.Threading.Monitor.Enter(padlock);
			try
			{
				ClearClientCollection();
				if (this._aspxhost == null)
				{
					if (SendmsgToHostServer)
					{
						this._cMessage.AppHostUnloaded(this.SiteName, this);
					}
					return;
				}
				try
				{
					// The flag is set, then there is a 100 ms pause, before the runtime is
					// unloaded.
					Interlocked.Exchange(ref this._lnUnloading, 1);
					System.Threading.Thread.Sleep(100);
					this._aspxhost.Unload_All_HttpRuntime();
					this._aspxhost = null;
				}
				catch (Exception ex)
				{
					// The host stays set, and the server is not told it was unloaded.
					this.WriteSysLog(ex.ToString());
					return;
				}
				finally
				{
					// The flag is cleared whether or not the unload succeeded.
					Interlocked.Exchange(ref this._lnUnloading, 0);
				}
				if (SendmsgToHostServer)
				{
					this._cMessage.AppHostUnloaded(this.SiteName, this);
				}
			}
			finally
			{
				System.Threading.Monitor.Exit(padlock);
			}
		}
		#endregion

		#region SysLog
		/// <summary>
		///  专为外部使用的日志记录
		/// </summary>
		internal void WriteSysLog(string s)
		{
			this._cMessage.WriteSysLog(s);
		}

		/// <summary>
		///  专使jxAspx内部调用的日志记录。[Conditional("DEBUG")]故一般情况下执行的日志是已屏蔽的。
		/// </summary>
		[Conditional("DEBUG")]
		internal void log(string str)
		{
			this._cMessage.WriteSysLog(str);
		}
		#endregion
	}
}
