/*
 * A remotable engine that hands request processing, unloading and configuration queries straight
 * to a host object held as A.I, while I_AspxRequestBroker declares the callbacks for file sending,
 * caching, logging and closing requests.
 */
using System;
using System.IO.Pipes;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Collections;
using System.Web;
using System.Web.Hosting;
using System.Web.Util;
namespace zenneLio
{
	public sealed class AspxEngine : MarshalByRefObject
	{
		private A.I host;

		/// <summary>
		/// The `as` cast leaves host null when the argument is not an A.I, so later calls would
		/// throw NullReferenceException.
		/// </summary>
		public AspxEngine(object host)
		{
			this.host = host as A.I;
		}

		/// <summary>
		/// Returning null gives the remoting proxy an unlimited lease, so the engine is not
		/// collected across the AppDomain boundary while idle.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		~AspxEngine()
		{
			if (host != null)
			{
				host = null;
			}
		}
		public void ProcessRequest(int reqid, int SockFd, long SslFd, long[] NetAddress, int[] NetPort, string[] Requests, byte[] inputBuffer, bool isKeepAlive,int freeReuse)
		{
			this.host.A(reqid, SockFd, SslFd, NetAddress, NetPort, Requests, inputBuffer, isKeepAlive,freeReuse);
		}

		/// <summary>
		/// Calls c before dropping the reference; afterwards every member throws until a new engine
		/// is built.
		/// </summary>
		public void UnloadAspxHost()
		{
			this.host.c();
			host = null;
		}

		public int MaxRequestLength
		{
			get
			{
				return this.host.d();
			}
		}
		
		public	ArrayList AspxExtFromWebconfig
		{
			get
			{
				return this.host.D(); 	
			}
		}
		
		public string Domain_DynamicDirectory
		{
			get {
				return this.host.B().DynamicDirectory;
			}
		}
	}
	
	
	public interface I_AspxRequestBroker
	{
		void xSendFile(int uid, string path, int offset, int size, byte[] httpHandle, bool initKeep);
		void AddCacheData(int reqId, int time, byte[] sBytes);
		void WriteSysLog(string msg);
		void HostDomain_Unloaded(string siteName);
		void WriteSiteLog(int reqId, string log);
		
		void Close(int requestId);
		void Close(int requestId, bool keepAlive);
	}
}
