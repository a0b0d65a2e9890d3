/*
 * Hosts one ASP.NET application in its own AppDomain and feeds it requests that arrive as
 * addresses of native request blocks. DispatchNativeRequest answers with a raw 503 during unload
 * or when over 3000 items are queued; otherwise it queues the block on a worker pool.
 * RunWorkForUnloadAborting then drops stale requests, gives OWIN the first chance, and passes the
 * rest to ProcessReqInit, which runs an AspxWorkerRequest. Completion goes through End, which
 * tries the internal call, then the delegate from Attach, then the broker. Setting unloadStatus
 * makes every stage refuse new work, and AppDomainUnloading drains the queue, reports unstarted
 * blocks and waits for running requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Mono.Unix.Native;
using App.IoPolling;
using zaltaDor;

using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;

namespace AspHost
{
	/// <summary>
	/// AppDomain内部应用程序生存期类型
	/// <para>在这里，定义host(宿主)派生自MarshalByRefObject,使其能被应用程序域封送引用。 </para>
	/// </summary>
	internal sealed partial class AspHostAgent : MarshalByRefObject, IHostResponse, IDisposable
	{
		#region ================ AppDomain 事件 ================

        /// <summary>
        /// Set only by InitializeOwinAdapter. While it is null, requests go straight to the ASP.NET
        /// pipeline.
        /// </summary>
        private OwinAdapter owin;

        /// <summary>
        /// Hooks domain events, creates the path cache, engine and worker pool, checks
        /// internal-call support, and loads the response encoding. Only then does it send the
        /// warm-up request.
        /// </summary>
        public AspHostAgent()
        {
            AppDomain.CurrentDomain.DomainUnload += AppDomainUnloading;
            AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            TaskScheduler.UnobservedTaskException += OnTaskScheduleException;
            PathCache = new PathMapCache();
            // The object hash code identifies this host instance to the broker, for example in
            // HostUnloaded.
            HostKey = GetHashCode();
            AspxEngine = new AspxEngineWrapper(this);
            delayUnloadTask = new NativeWorkerPool(ThreadPriority.AboveNormal);
            // Socket-layer log messages are forwarded to this host's broker log.
            UnixSocketApis.LogSink = WriteSysLog;
            try
            {
                // A failure to set the loader option is ignored, and startup continues.
                AppDomain.CurrentDomain.SetupInformation.LoaderOptimization = LoaderOptimization.SingleDomain;
            }
            catch
            {
            }
            // Internal calls stay off unless the check below turns them on.
            _allowInternalCall = false;
            InitInternalCallStatus();
            try
            {
                // If reading the configuration throws, the response encoding falls back to UTF-8.
                ResponseEncoding = LoadEncodingFromConfig();
            }
            catch
            {
                ResponseEncoding = Encoding.UTF8;
            }
            WarmUpRuntime();
        }

        /// <summary>
        /// 重写基类方法，返回一个null给租约管理器（因为我们的AppDomain应用程序生存期内有自己的租约方法）
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Dynamic assemblies are skipped; every other loaded assembly is passed to
        /// AssemblyResolver.
        /// </summary>
        private void OnAssemblyLoad(object sender, AssemblyLoadEventArgs e)
        {
            if (e.LoadedAssembly.IsDynamic)
                return;
            AssemblyResolver.RegisterNeutralResources(e.LoadedAssembly);
        }

        /// <summary>
        /// Applies the domain binding policy first. If the policy rewrites the name, that name is
        /// loaded normally; otherwise AssemblyResolver searches for the requested name.
        /// </summary>
        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs e)
        {
            string name = ((AppDomain)sender).ApplyPolicy(e.Name);
            Assembly assembly;
            if (name != e.Name)
                assembly = Assembly.Load(name);
            else
                assembly = AssemblyResolver.ResolveAssembly(new AssemblyName(name));
            return assembly;
        }
        #endregion

        #region ================ AppDomain 全局设置 ================

        /// <summary>
        /// Filled on first read of PhysicalPath and VirtualPath from the domain data, then reused.
        /// </summary>
        private string physicalPath;
        private string virtualPath;
		#endregion

        #region ================ 卸载相关 ================

        /// <summary>
        /// 卸载状态
        /// </summary>
        private volatile bool unloadStatus;
        /// <summary>
        /// 延迟卸载处理任务
        /// </summary>
        private NativeWorkerPool delayUnloadTask;

        #endregion

        #region ================ HttpContext相关 ================

        /// <summary>
        /// 内部HttpContext初始化成功后再能准备处理客户端连接。
        /// <para>这里需要注意！如果不是同一个应用程序域中(相当于一个站点的用户进程)</para>
        /// <para>则需用HostInternalCall类（在jxHost项目)，传递“应用程序域Id”与以设定获取“底层AspNetReqEnd方法是否可用”</para>
        /// </summary>
        private bool _allowInternalCall;

        /// <summary>
        /// InternalCall.AspNetReqEnd方法在应用程序域是否有效
        /// </summary>
        private readonly HostInternalCall hostInternalCall = new HostInternalCall();
        #endregion

        #region ================ 响应客户端set请求相关 ================

        /// <summary>
        /// Number of requests currently inside ProcessReqInit. AppDomainUnloading waits for it to
        /// drop to zero.
        /// </summary>
        private int clientRequstWorkingCounter;
        #endregion

        #region ================ 响应客户端方法 ================

        /// <summary>
        /// 将客户端请求加入处理队列，
        /// <para>如果队列已满或者正在卸载，则向客户端返回“Server Busy”并结束请求。</para>
        /// </summary>
        /// <param name="block">客户端请求块指针</param>
        internal unsafe void DispatchNativeRequest(long block)
        {
            // block is the raw address of the native request; on this path it is read directly and
            // never queued.
            if (delayUnloadTask == null || unloadStatus || delayUnloadTask.QueuedCount() > 3000)
            {
                int socket = SharedMemoryBlock.ReadSocket((byte*)block);
                // Descriptors 0 to 2 are the standard streams, so only values above 2 receive the
                // 503 bytes.
                if (socket > 2)
                    SendServerBusy(socket);
                int requestId = SharedMemoryBlock.ReadRequestId((byte*)block);
                // The request is ended with keep-alive off even when no reply could be written.
                End(requestId, false);
                return;
            }

            // The dispatch time travels with the block, so the worker can drop requests that
            // waited too long.
            delayUnloadTask.QueueItem(RunWorkForUnloadAborting, new RequestState { Buffer = (byte*)block, StartTicks = CurrentTicks() });
        }

        internal void SetNativeHandle(long fd)
        {
            nativeHandle = fd;
        }

        /// <summary>
        /// 当前计时
        /// </summary>
        public long TickCount
        {
            get { return CurrentTicks(); }
        }

        #endregion

        #region ================ 内部状态初始化 ================

        /// <summary>
        /// In domain 0, internal calls stay disabled. In any other domain, a check that throws also
        /// leaves them disabled.
        /// </summary>
        private void InitInternalCallStatus()
        {
            if (AppDomain.CurrentDomain.Id == 0)
                return;
            try
            {
                GetInternalCallStatus();
            }
            catch (Exception)
            {
                _allowInternalCall = false;
            }
        }

        /// <summary>
        /// Pushes one request for a fixed path under the virtual root through HttpRuntime, with the
        /// output discarded, before real traffic arrives. Its result and any exception are ignored.
        /// </summary>
        private void WarmUpRuntime()
        {
            try
            {
                string initPath = VirtualPath + "/__jws_start_init";
                var output = new StringWriter();
                HttpRuntime.ProcessRequest(new SimpleWorkerRequest(initPath, null, output));
                output.Dispose();
            }
            catch (ThreadAbortException)
            {
                Thread.ResetAbort();
            }
            catch
            {
            }
        }
        #endregion

        #region ================ 处理用于卸载的任务 ================

        /// <summary>
        /// 用于卸载任务(线程池)
        /// </summary>
        /// <param name="o">RequestState</param>
        private unsafe void RunWorkForUnloadAborting(object o)
        {
            RequestState arg = (RequestState)o;
            var block = arg.Buffer;
            var requestId = SharedMemoryBlock.ReadRequestId(block);
            // A zero request id is dropped without calling End or writing to the socket.
            if (requestId == 0)
            {
                return;
            }

            #region 验证超时时间，进入超时则取消

            // Requests queued longer than 12 * 1000 ticks, or reached after unload began, get a
            // 503 and end with keep-alive off. For example, StartTicks 1000 and a current value of
            // 13001 give 12001, which is over the limit.
            if (CurrentTicks() - arg.StartTicks > 12 * 1000 || unloadStatus)
            {
                var socket = SharedMemoryBlock.ReadSocket(block);
                if (socket > 2)
                    SendServerBusy(socket);
                End(requestId, false);

                return;
            }
            #endregion

            #region 验证并处理OWIN相关请求

            if (owin != null)
            {
                try
                {
                    // True means OWIN took the request and reports completion through
                    // RequestCompleted, which is End. False falls through to ASP.NET.
                    if (owin.InvokeRequestAsync(block))
                        return;
                }
                catch (Exception ex)
                {
                    // An OWIN exception becomes a raw 500 page containing the exception text,
                    // written straight to the socket.
                    SendErrorBytes(SharedMemoryBlock.ReadSocket(block), ex);
                    End(requestId, false);
                    return;
                }
            }
            #endregion

            try
            {
                // Counted before processing so unload can wait for this request. The finally keeps
                // the count correct when processing throws.
                Interlocked.Increment(ref clientRequstWorkingCounter);
                ProcessReqInit(block);
            }
            finally
            {
                Interlocked.Decrement(ref clientRequstWorkingCounter);
            }
        }

        /// <summary>
        /// 请求处理核心
        /// </summary>
        /// <param name="block">请求块指针</param>
        private unsafe void ProcessReqInit(byte* block)
        {
            int requestId = SharedMemoryBlock.ReadRequestId(block);
            if (requestId == 0)
            {
                return;
            }
            // Rechecked here because unload may have started after the request was queued.
            if (unloadStatus)
            {
                SendServerBusy(SharedMemoryBlock.ReadSocket(block));
                End(requestId, false);
                return;
            }
            AspxWorkerRequest wr;
            try
            {
                //创建已经初始化后的HttpWorkerRequest
                wr = new AspxWorkerRequest(this, block);
                // Any exception while building or validating the worker request ends the request
                // with no response.
                wr.IsAvailable();
            }
            catch (Exception)
            {
                End(requestId, false);
                return;
            }
            string path = wr.GetUriPath();
            // A request for the application root without its trailing slash gets a 301 instead of
            // running; for example, /app with VirtualPath /app redirects to /app/.
            if (!String.IsNullOrEmpty(path) && VirtualPath == path && path[path.Length - 1] != '/')
            {
                SendRedirect(wr, path + "/");
                return;
            }

            try
            {
                // On these failure paths the connection is closed and the error logged; End is not
                // called here.
                wr.RunRequest();
            }
            catch (ThreadAbortException)
            {
                try
                {
                    // ResetAbort is wrapped so that CloseConnection and the logging below still
                    // run if it throws.
                    Thread.ResetAbort();
                }
                catch
                {
                }
                wr.CloseConnection();
                WriteSysLog(string.Format("DEBUG: AspApplicationHost when the request is processed, the emergence of the 'ThreadAbortException' abnormal. Site name:{0}", SiteName));
                WriteSysLog(string.Format("  URL: {0}", path));
            }
            catch (Exception ex)
            {
                wr.CloseConnection();
                WriteSysLog(string.Format("DEBUG: AspApplicationHost process request error.\n{0}", ex));
            }
        }
       /// <summary>
        /// 转向请求处理
        /// </summary>
        /// <param name="wr">初始化过的HttpWorkerRequest</param>
        /// <param name="location">新Location</param>
        private static void SendRedirect(AspxWorkerRequest wr, string location)
        {
            // Builds a complete 301 response by hand: an absolute http Location from the request
            // Host header, a small ASCII HTML body, an exact Content-Length, and then flush and
            // close.
            string host = wr.GetKnownRequestHeader(HttpWorkerRequest.HeaderHost);
            wr.SendStatus(301, "Moved Permanently");
            wr.SendUnknownResponseHeader("Connection", "close");
            wr.SendUnknownResponseHeader("Date", DateTime.Now.ToUniversalTime().ToString("r"));
            wr.SendUnknownResponseHeader("Location", String.Format("http://{0}{1}", host, location));
            Encoding enc = Encoding.ASCII;
            wr.SendUnknownResponseHeader("Content-Type", "text/html; charset=" + enc.WebName);

            string htmlTarget = HttpUtility.HtmlEncode(String.Format("http://{0}{1}", host, location));
            string str = String.Format("<!DOCTYPE HTML PUBLIC \"-//IETF//DTD HTML 2.0//EN\">\n" +
                                       "<html><head>\n" +
                                       "<title>301 Moved Permanently</title>\n" +
                                       "</head><body>\n" +
                                       "<h1>Moved Permanently</h1>\n" +
                                       "<p>The document has moved to <a href='{0}'>{0}</a>.</p>" +
                                       "\n</body></html>\n", htmlTarget);
            byte[] bytes = enc.GetBytes(str);
            // Length comes from the encoded bytes; with ASCII this equals the character count.
            wr.SendUnknownResponseHeader("Content-Length", bytes.Length.ToString());
            wr.SendResponseFromMemory(bytes, bytes.Length);
            wr.FlushResponse(true);
            wr.CloseConnection();
        }
        #endregion

        #region ================ OWIN 初始化接口 ================
        /// <summary>
        /// 初始化OWIN
        /// <para>非必须，如果目标站点中使用了OWIN框架技术则需要调用此方法进行初始化</para>
        /// <para>此方法并非是Asp.net的IIS internal调用,需要显示的调用以激发初始化</para>
        /// </summary>
        /// <param name="fullClassName">Startup类的全名称</param>
        /// <param name="appbinPath">应用程序bin目录下的OWIN动态库文件名（*.dll)</param>
        internal void InitializeOwinAdapter(string fullClassName, string appbinPath)
        {
            // A failed construction leaves OWIN disabled and is only logged, so the host keeps
            // serving through ASP.NET.
            try
            {
                owin = new OwinAdapter(
                        fullClassName,
                        appbinPath,
                        VirtualPath)
                {
                    RequestCompleted = new OwinAdapter.OwinRequestCallback(End)
                };
            }
            catch (Exception ex)
            {
                owin = null;
                WriteSysLog(string.Format("OWIN Adapter failed to initialize.{0}{1}", Environment.NewLine, ex));
            }
        }
        #endregion

        #region ================ 处理卸载与停止 ================
        /// <summary>
        /// 卸载应用程序域
        /// </summary>
        internal void UnloadHostDomain()
        {
            try
            {
                // The flag is set before ASP.NET is asked to unload, so queued requests get 503
                // from this point on.
                unloadStatus = true;
                HttpRuntime.UnloadAppDomain();
            }
            catch { }
        }

        /// <summary>
        /// Runs during domain unload. It marks unloading, unhooks events, drains queued requests
        /// and reports their blocks to the broker, stops the poller, then waits for requests still
        /// in flight.
        /// </summary>
        private unsafe void AppDomainUnloading(object o, EventArgs e)
        {

            unloadStatus = true;

            #region 处理应用程序域事件
            try
            {
                AppDomain.CurrentDomain.DomainUnload -= AppDomainUnloading;
            }
            catch (Exception)
            {
            }

            try
            {
                TaskScheduler.UnobservedTaskException -= OnTaskScheduleException;
            }
            catch (Exception)
            {
            }
            #endregion

            #region 处理延迟卸载

            try
            {
                // Draining before Destroy collects the requests that never started, so their block
                // addresses reach the broker in HostUnloaded.
                var cleanList = delayUnloadTask.DrainQueue();

                if (delayUnloadTask != null)
                {
                    delayUnloadTask.Destroy();
                }
                delayUnloadTask = null;

                List<IntPtr> unPendingSocks = null;
                if (cleanList != null)
                {
                    unPendingSocks = new List<IntPtr>();
                    foreach (RequestState loop in cleanList)
                    {
                        unPendingSocks.Add((IntPtr)loop.Buffer);
                    }
                }

                if (null != broker)
                {
                    broker.HostUnloaded(SiteName, HostKey, unPendingSocks);
                }

                AspxEngine = null;
                // The poller is static state of PollingService, so this stops polling for every
                // user of it in this domain.
                PollingService.ShutdownPoller();

                owin = null;
            }
            catch
            {
            }
            finally
            {
                // Checks the in-flight count up to 30 times, 100 ms apart, so it waits at most
                // about 3 s. With two requests still running, it waits until both finish or time
                // runs out. The compare-exchange with -1 only reads the count.
                for (int i = 0; Interlocked.CompareExchange(ref clientRequstWorkingCounter, 0, -1) > 0 && i < 30; i++)
                    Thread.Sleep(100);
            }
            #endregion
        }
       /// <summary>
       /// Every unobserved task exception is marked as observed and otherwise ignored.
       /// </summary>
       private void OnTaskScheduleException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            if (!e.Observed)
                e.SetObserved();
        }
        #endregion

        #region ================ 内部状态处理 ================

        /// <summary>
        /// 判断当前应用程序域是否允许直接自动化回调以调用AspNetReqEnd方法
        /// <para>方法用来初始化 _allowInternalCall 字段状态</para>
        /// </summary>
        private void GetInternalCallStatus()
        {
            _allowInternalCall = hostInternalCall.CheckInternalCall();
        }
        #endregion

        #region ================ AspNetReqEnd回调调用处理 ================

        /// <summary>
        /// 当worker完成处理请求时调用此方法
        /// </summary>
        /// <param name="requestId">请求标识</param>
		/// <param name="keepAlive">为true 则保持连接</param>
        public void End(int requestId, bool keepAlive = false)
        {
            var ustatus = unloadStatus; // 避免可能的优化问题
            try
            {
                // The direct internal call is preferred. If it throws once, it is switched off for
                // all later requests, which then use the delegate or the broker.
                if (_allowInternalCall && hostInternalCall != null)
                {
                    hostInternalCall.AspNetReqEnd(requestId, keepAlive);
                    return;
                }
            }
            catch
            {
                _allowInternalCall = false;
            }
            // Fallback order is the delegate stored by Attach, then the broker itself. With
            // neither set, the end is dropped.
            if (AspNetReqEnd != null)
            {
                AspNetReqEnd(requestId, keepAlive);
                return;
            }
            if (broker != null)
            {
                broker.ReqEnd(requestId, keepAlive);
            }
        }
        /// <summary>
        /// 写系统日志
        /// </summary>
        /// <param name="message">文字</param>
        public void WriteSysLog(string message)
        {
            // Messages are dropped until Attach has set a broker.
            if (broker != null)
                broker.WriteSysLog(message);
        }
        /// <summary>
        /// 添加项目缓存
        /// </summary>
        /// <param name="requestId">键</param>
        /// <param name="data">文件二进制数据</param>
        /// <param name="cacheTime">缓存秒数</param>
        public void AddCacheData(int requestId, byte[] data, int cacheTime)
        {
            // Without a broker, cache data is discarded.
            if (broker == null)
                return;
            broker.AddCacheData(requestId, cacheTime, data);
        }


		#endregion

        #region ================ 配置文件编码 ================
        private Encoding resEncoding;

        /// <summary>
        /// 响应编码
        /// </summary>
        public Encoding ResponseEncoding
        {
            get { return resEncoding; }
            private set { resEncoding = value; }
        }

        /// <summary>
        /// 从web.config配置文件中获取响应编码
        /// </summary>
        private Encoding LoadEncodingFromConfig()
        {
            // A missing globalization section gives UTF-8. A failed read throws to the
            // constructor, which also falls back to UTF-8.
            var globalization = WebConfigurationManager.GetSection("system.web/globalization") as GlobalizationSection;
            return globalization != null ? globalization.ResponseEncoding : Encoding.UTF8;
        }

        #endregion

        #region ================ Request Content Size ================
        /// <summary>
        /// 从web.config配置文件中获取Post数据的最大值
        /// </summary>
        internal int GetMaxRequestLength()
        {
            // Returns 0 when the httpRuntime section is missing or cannot be read, so 0 means no
            // configured value.
            try
            {
                var rcs = WebConfigurationManager.GetSection("system.web/httpRuntime") as HttpRuntimeSection;
                return rcs == null ? 0 : rcs.MaxRequestLength;
            }
            catch
            {
                return 0;
            }
        }
        #endregion

        #region ================ Handlers  ================
        /// <summary>
        /// 在web.config中是否有设置处理的后缀
        /// </summary>
        internal ArrayList GetHandledExtensions()
        {
            // Collects the file extensions mapped in httpHandlers, skipping the built-in suffixes.
            // Returns null when none are found, and a list holding only "*" as soon as any path is
            // *.*.
            HttpHandlersSection httphand;
            try
            {
                httphand = WebConfigurationManager.GetSection("system.web/httpHandlers") as HttpHandlersSection;
            }
            catch
            {
                return null;
            }
            var httphandler = httphand != null ? httphand.Handlers : null;
            int count = httphandler != null ? httphandler.Count : 0;
            if (count == 0)
                return null;
            var list = new ArrayList();
            for (var i = 0; i < count; i++)
            {
                // A handler path can list several patterns separated by commas; each pattern is
                // judged separately.
                string[] paths = httphandler[i].Path.Split(',');
                if (paths.Length < 1)
                    continue;
                foreach (var p in paths)
                {
                    // A bare * is skipped rather than treated as match-all; only *.* stands for
                    // every extension.
                    if (p == "*") continue;                    
                    if (p == "*.*")
                    {
                        list.Clear();
                        list.Add("*");
                        return list; //如果有设置为"*.*" 则表示有处理
                    }
                    var dotIdx = p.LastIndexOf('.');
                    // Only the text after the last dot counts. Paths with no dot, only a leading
                    // dot, or a trailing dot are skipped: *.ashx gives ashx, while .config and
                    // foo. give nothing.
                    if (dotIdx >= p.Length - 1 || dotIdx <= 0)
                        continue;             
                    var spath = p.Substring(dotIdx + 1);
                    if (Platform.BuiltInSuffixes.Contains(spath))
                        continue;
                    list.Add(spath);
                }
            }
            return list.Count > 0 ? list : null;
        }
        #endregion

        #region ================ HostKey ================

        private int hostKey;
        /// <summary>
        /// 当前宿主实例标识
        /// </summary>
        internal int HostKey
        {
            get { return hostKey; }
            private set { hostKey = value; }
        }
        #endregion

        #region ================ Engine ================

        private IAspxEngine aspxEngine;
        /// <summary>
        /// Aspx 引擎
        /// </summary>
        internal IAspxEngine AspxEngine
        {
            get { return aspxEngine; }
            private set { aspxEngine = value; }
        }
        #endregion

        #region ================ AppDomain相关属性 ================

        /// <summary>
        /// 返回当前应用程序域所对应抽象化后的物理路径
        /// </summary>
        public string PhysicalPath
        {
            // Read from the domain data on first use and cached from then on.
            get { return physicalPath ?? (physicalPath = AppDomain.CurrentDomain.GetData(".appPath").ToString()); }
        }

        /// <summary>
        /// 返回当前应用程序域所对应虚拟路径
        /// </summary>
        public string VirtualPath
        {
            // Cached the same way as PhysicalPath. ProcessReqInit compares request paths against
            // it to detect a missing trailing slash.
            get { return virtualPath ?? (virtualPath = AppDomain.CurrentDomain.GetData(".appVPath").ToString()); }
        }

        internal AppDomain Domain { get { return AppDomain.CurrentDomain; }  }
		#endregion

		#region AppDomain 内部reqend方法指针

		/// <summary>
		/// 设置用于外部访问的AspNetReqEnd方法
		/// </summary>
		public void Attach(IAspxRequestBroker ab)
		{
			// Stores the broker and also wraps its ReqEnd in a delegate built through a native
			// function pointer. End uses that delegate before falling back to the broker.
			broker = ab;
            var ptr = Marshal.GetFunctionPointerForDelegate(new Action<int, bool>(ab.ReqEnd));
            AspNetReqEnd = (Action<int, bool>) Marshal.GetDelegateForFunctionPointer(ptr, typeof (Action)).Clone();
		}
		#endregion

		#region ================ SiteName ================

        private string siteName;

		/// <summary>
		/// 站点名称，这仅用于显示
		/// </summary>
		public string SiteName
        {
            get { return siteName; }
        }

        /// <summary>
        /// 设置站点名称
        /// </summary>
        public void SetSiteName(string value)
        {
            siteName = value;
        }

        private PathMapCache pathCache;

        public PathMapCache PathCache
        {
            get { return pathCache; }
            private set { pathCache = value; }
        }

		/// <summary>
		/// sockfd传递
		/// </summary>
		private long nativeHandle;
        #endregion

		#region private field

		/// <summary>
		/// 外部AspNetReqEnd指针
		/// </summary>
		private Action<int, bool> AspNetReqEnd;
        /// <summary>
        /// 反射方法通道
        /// </summary>
        private IAspxRequestBroker broker;

        private bool disposed;

        /// <summary>
        /// Guards httpHandlersCache and is released by Dispose.
        /// </summary>
        private readonly ReaderWriterLockSlim handlersLock = new ReaderWriterLockSlim();

        #endregion

        #region ================ 静态字段-处理响应的静态域属性 ================

        /// <summary>
        /// 系统忙
        /// </summary>
		private static readonly byte[] ServerBusyString = Encoding.ASCII.GetBytes("HTTP/1.1 503 Service Unavailable\r\n" +
            "Content-Type: text/plain\r\n" +
            "Connection: close\r\n\r\n" +
            "Server Busy.");

        /// <summary>
        /// 向客户端返回“Server Busy”
        /// </summary>
        /// <param name="sockfd">客户端连接句柄</param>
        private static unsafe void SendServerBusy(int sockfd)
        {
            // Pinning keeps the static reply array in place during the native write to the client
            // socket.
            fixed (byte* ptr = ServerBusyString)
            {
                //写入客户端
                Syscall.write(sockfd, ptr, (ulong)ServerBusyString.Length);
            }
        }

        /// <summary>
        /// Queue item that pairs the native request block with its dispatch tick count. It serves
        /// the staleness check and the list of undrained blocks reported on unload.
        /// </summary>
        private struct RequestState
        {
            public unsafe byte* Buffer;
            public long StartTicks;
        }
        #endregion

        #region ================ WorkaRequest相关请求状态 ================

        /// <summary>
        /// 发送500错误响应
        /// </summary>
        /// <param name="sockfd">客户端连接句柄</param>
        /// <param name="exc">异常</param>
        private static unsafe void SendErrorBytes(int sockfd, Exception exc)
        {
            // Builds an HTTP/1.0 500 page around the exception's ToString text, encodes it with
            // the platform default encoding, and writes it directly to the socket.
            string msg = string.Format("HTTP/1.0 500 Server error\r\nConnection: close\r\n\r\n" +
                                       "<html><head><title>500 Server Error</title></head>" +
                                       "<body><h2>Server error</h2><br />\r\n<pre>{0}</pre>" +
                                       "\r\n</body></html>\r\n", exc);
            var sendData = Encoding.Default.GetBytes(msg);
            fixed (byte* ptr = sendData)
            {
                //写入客户端
                Syscall.write(sockfd, ptr, (ulong)sendData.Length);
            }
        }
        #endregion

        #region ================ HttpHandlers 请求匹配 ================

        /// <summary>
        /// Maps verb_path keys to match results. Entries are never removed, so each distinct verb
        /// and path pair is resolved against web.config only once.
        /// </summary>
        private readonly Dictionary<string, bool> httpHandlersCache = new Dictionary<string, bool>();

        /// <summary>
        /// Checks the cache under a read lock, computes a miss with no lock held, then stores it
        /// under the write lock unless another thread stored it first. Two threads may both compute
        /// a miss, but only the first result is stored.
        /// </summary>
        public bool IsHttpHandlersUrl(string verb, string absolutePath)
        {
            // Key example: GET and /app/x.ashx give GET_/app/x.ashx.
            string url = verb + "_" + absolutePath;
            bool lockTaken = false;
            bool result;
            try
            {
                handlersLock.EnterReadLock();
                lockTaken = true;
                bool cached;
                if (httpHandlersCache.TryGetValue(url, out cached))
                    return cached;
            }
            finally
            {
                // The lock is released only if it was entered, so a failed EnterReadLock never
                // leads to an unmatched exit.
                if (lockTaken || handlersLock.IsReadLockHeld)
                    handlersLock.ExitReadLock();
            }
            result = RealIsHttpHandlersUrl(verb, absolutePath);
            lockTaken = false;
            try
            {
                handlersLock.EnterWriteLock();
                lockTaken = true;
                if (httpHandlersCache.ContainsKey(url))
                    return result;
                httpHandlersCache[url] = result;
            }
            finally
            {
                if (lockTaken || handlersLock.IsWriteLockHeld)
                    handlersLock.ExitWriteLock();
            }
            return result;
        }
        /// <summary>
        /// Returns true for the first handler whose verb list contains verb, or is *, and whose
        /// path matches. Verbs are compared exactly and case-sensitively, including any spaces left
        /// after the commas.
        /// </summary>
        private static bool RealIsHttpHandlersUrl(string verb, string absolutePath)
        {
            
            var httsec = WebConfigurationManager.GetSection("system.web/httpHandlers") as HttpHandlersSection;
            var handlers = httsec != null ? httsec.Handlers : null;
            if (null == handlers)
                return false;

            foreach (HttpHandlerAction item in handlers)
            {
                if (null == item)
                    continue;
                var _list = SplitUrlMethod(item.Verb);

                if (null == _list)
                {
                    if (!IsItHandlerUrl(item, absolutePath))
                        continue;                   
                    return true;
                }
                foreach (var method in _list)
                {
                    if (method != verb)
                        continue;
                    if (!IsItHandlerUrl(item, absolutePath))
                        continue;                  
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Tests each comma-separated handler path in turn. A plain name must equal the virtual
        /// root plus / plus the name, ignoring case. A pattern with a single leading * is compared
        /// with the end of the last path segment. Anything else goes to WildcardMatcher on the full
        /// path, with any leading / removed.
        /// </summary>
        private static bool IsItHandlerUrl(HttpHandlerAction item, string absolutePath)
        {
            const StringComparison comparison = StringComparison.OrdinalIgnoreCase;
            bool flag = false;
            string[] paths = item.Path.Split(',');
            int index = absolutePath.LastIndexOf('/');
            string str = absolutePath;
            if (index != -1)
                absolutePath = absolutePath.Substring(index);
            WildcardMatcher match = null;
            foreach (var path in paths)
            {
                if (path == "*")
                    continue;
                //URI 模式字符串
                string uriFastPattern = null;
                string exPath = null;
                if (path.Length > 0)
                {
                    if (path[0] == '*' && path.IndexOf('*', 1) == -1)
                    {
                        exPath = path.Substring(1); //(*.aspx)
                    }                   
                    if ((path.IndexOf('*') == -1) && path[0] != '/')
                    {
                        // A root application reports /, which is emptied so the pattern becomes
                        // /name rather than //name. For example, x.ashx under /app gives
                        // /app/x.ashx.
                        string virtualPath = HttpRuntime.AppDomainAppVirtualPath;
                        if (virtualPath == "/" )
                            virtualPath = string.Empty;
                        uriFastPattern = virtualPath + "/" + path;
                    }
                }
                if (uriFastPattern != null)
                {
                    // Equal length plus EndsWith amounts to a case-insensitive equality on the
                    // whole path.
                    flag = uriFastPattern.Length == str.Length && str.EndsWith(uriFastPattern, comparison);
                    if (flag)
                        return true;
                    continue;
                } 
                if (exPath != null)
                {
                    flag = absolutePath.EndsWith(exPath, comparison);
                    if (flag)
                        return true;
                    continue;
                }

                string virtualPath2;
                if (path.Length > 0 && path[0] == '/')
                    virtualPath2 = path.Substring(1);
                else
                {
                    virtualPath2 = path;
                }
                // A single WildcardMatcher is reused across patterns by reinitializing it.
                if (match == null)
                {
                    match = new WildcardMatcher(virtualPath2, true);
                }
                else
                {
                    match.Initialize(virtualPath2, true);
                }
                if (match.IsMatch(str))
                {
                    flag = true;
                    break;
                }
            }
            return flag;
        }
        private static IEnumerable<string> SplitUrlMethod(string method)
        {
            // A null result tells the caller the handler accepts any verb.
            if (method == "*")
                return null;
            return method.Split(',');
        }
        #endregion

        #region ================ 处理释放 ================

        /// <summary>
        /// 析构释放
        /// </summary>
        ~AspHostAgent()
        {
            Dispose();
        }
        /// <summary>
        /// 显示的释放
        /// </summary>
        public void Dispose()
        {
            // Disposing only releases the handler cache lock. The disposed flag makes repeated
            // calls, including the finalizer's, do nothing.
            if (disposed)
                return;
            disposed = true;
            handlersLock.Dispose();
        }
        #endregion

    }
}
