/*
 * Builds one ASP.NET engine per site. The static constructor first gives this process its own
 * domain-ID suffix, then CreateAspxEngine normalises the paths under a lock, creates the site host
 * through ApplicationHostFactory, checks it, attaches the request broker and returns the agent's
 * engine.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using AspHost;
using zaltaDor;
using Mono.Unix.Native;

namespace zenneLio {
	public static class Aspx {
		private static readonly object syncRoot;
		static Aspx() {
			syncRoot = new object();

			// 支持多Mono运行时实例
			string appEnvironmentSuffixkey = Syscall.getpid().ToString("x", CultureInfo.InvariantCulture);
			// The suffix is the process id in hex, so separate runtime processes on one machine
			// get distinct domain IDs.
			Environment.SetEnvironmentVariable("__MONO_DOMAIN_ID_SUFFIX", "_" + appEnvironmentSuffixkey);
		}

		/// <summary>
		/// 加载站点服务程序集
		/// </summary>
		private static IAspxEngine LoadSiteEngine(string siteName, string vPath, string pPath, IAspxRequestBroker broker) {
			lock (syncRoot) {
				if (string.IsNullOrEmpty(pPath)) {
					throw new Exception("Site physical path is null.");
				}

				if (pPath[pPath.Length - 1] != '/') {
					pPath += "/";
				}

				if (string.IsNullOrEmpty(vPath)) {
					vPath = "/";
				}

				// Example: "app\\sub/" becomes "/app/sub"; a lone "/" keeps its slash.
				vPath = vPath.Replace("\\", "/");
				if (vPath[0] != '/') {
					vPath = "/" + vPath;
				}

				if (vPath.Length > 1 && vPath[vPath.Length - 1] == '/') {
					vPath = vPath.Substring(0, vPath.Length - 1);
				}

				IHostResponse host = (IHostResponse)ApplicationHostFactory.CreateApplicationHost(siteName, typeof(AspHostAgent), vPath, pPath);
				// Compared against the normalised path, which now always ends in '/'.
				if (host.PhysicalPath != pPath) {
					throw new Exception("Create application host failed, Please check the web.cofing.");
				}

				host.SetSiteName(siteName);
				host.Attach(broker);

				return ((AspHostAgent)host).AspxEngine;
			}
		}

		/// <summary>
		/// 创建Aspx宿主环境
		/// </summary>
		[CLSCompliant(false)]
		public static IAspxEngine CreateAspxEngine(string siteName, string vPath, string pPath, IAspxRequestBroker broker) {
			return LoadSiteEngine(siteName, vPath, pPath, broker);
		}
	}

}
