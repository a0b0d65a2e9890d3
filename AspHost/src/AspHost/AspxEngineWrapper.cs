using System;
using System.Collections;
using System.Runtime.InteropServices;
using zaltaDor;

namespace AspHost {
	/// <summary>
	/// web服务的通用接口
	/// </summary>
	[Serializable]
	internal sealed class AspxEngineWrapper : IAspxEngine {
		private AspHostAgent host;

		/// <summary>
		/// The callback is kept in a field so the delegate stays alive while native code holds its
		/// function pointer, and it is not serialized.
		/// </summary>
		[NonSerialized]
		private Action<long> processCallback;

		public AspxEngineWrapper(AspHostAgent host) {
			this.host = host;
		}

		~AspxEngineWrapper() {
			host = null;
		}

        /// <summary>
        /// 关闭AspxEngine(解除资源占用，非必须)
        /// </summary>
        public void UnloadAspxHost()
		{
			// A second call does nothing, because the host is cleared after the first unload.
			if (host == null) { return; }
			host.UnloadHostDomain();
			host = null;
		}

		public void SetTimeAddress(long timeAddress) {
			host.SetNativeHandle(timeAddress);
		}

		/// <summary>
		/// 获取Web.config中允许处理的扩展名数组集合
		/// </summary>
		public ArrayList AspxExtFromWebconfig {
			get { return host.GetHandledExtensions(); }
		}

		public void OwinInit(string owin) {
			if (string.IsNullOrEmpty(owin)) {
				return;
			}

			// The value is a comma-separated list: the first item is the app instance name, the
			// optional second is the main assembly. For "app,Main" both are set; for "app" the
			// assembly stays empty.
			string[] arr = owin.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			if (arr.Length < 1) {
				return;
			}

			string appInstanceName = arr[0];
			string mainAssembly = "";
			if (arr.Length >1) {
				mainAssembly = arr[1];
			}

			host.InitializeOwinAdapter(appInstanceName, mainAssembly);
		}

		public IntPtr GetAspProcessFunction() {
			// Each call replaces the stored delegate, so only the pointer from the latest call is
			// kept alive by this object.
			// The agent is called through its proxy, so the request runs in the site's domain.
			AspHostAgent agent = host;
			processCallback = new Action<long>(block => agent.DispatchNativeRequest(block));
			return Marshal.GetFunctionPointerForDelegate(processCallback);
		}

		public void ProcessAspxRequest(long block) {
			host.DispatchNativeRequest(block);
		}

		/// <summary>
		/// 获取<httpRuntime maxRequestLength="8192" />配置的值
		/// </summary>
		public int MaxRequestLength {
			get { return host.GetMaxRequestLength(); }
		}

		public AppDomain Domain {
			get { return host.Domain; }
		}

        /// <summary>
        /// 获取宿主HashKey
        /// </summary>
        public int HostKey {
			get { return host.HostKey; }
		}
	}
}
