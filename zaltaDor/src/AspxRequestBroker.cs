/*
 * Forwards calls from hosted ASP.NET domains to the main host. The broker derives from
 * MarshalByRefObject, so other application domains reach it through a proxy. Each interface method
 * passes its arguments unchanged to the IAspxHelper or to one of the two constructor callbacks.
 * Returning null from InitializeLifetimeService keeps that proxy's lease from expiring. The
 * constructor also registers two Mono internal calls, so HostInternalCall's extern methods run
 * private methods here that act only in domain id 0.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace zaltaDor
{
    public delegate void HostUnloadCallback(string siteName, int hostKey, List<IntPtr> freeWorks);
    public delegate void WriteSysLogCallback(string msg);

    public interface IAspxRequestBroker
    {
        void XSendFile(int uid, string path, int offset, int size, byte[] httpHandle, bool initKeep);
        void AddCacheData(int reqId, int time, byte[] sBytes);
        void WriteSysLog(string msg);
        void HostUnloaded(String siteName, int hostKey, List<IntPtr> freeWorks);
        void WriteSiteLog(int reqId, string log);

        [System.Security.SuppressUnmanagedCodeSecurity]
        void ReqEnd(int reqId, bool isKeep);
    }

    public sealed class AspxRequestBroker : MarshalByRefObject, IAspxRequestBroker
    {
        private readonly HostUnloadCallback _onHostUnloaded;
        private readonly WriteSysLogCallback _onWriteSysLog;
        private readonly IAspxHelper _helper;
        /// <summary>
        /// Held in a field because the native pointer from GetFunctionPointerForDelegate stays
        /// valid only while its delegate is reachable.
        /// </summary>
        private readonly Action<IntPtr, int, bool> _os9AspNetReqEnd;

        public override Object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Kept alive for the same reason as the end-of-request delegate.
        /// </summary>
        private readonly Func<IntPtr, bool> _os9CheckInternalCall;

        /// <summary>
        /// Imported from the embedding process itself; it maps a "Namespace.Class::Method" name to
        /// a native pointer that extern InternalCall methods bind to.
        /// </summary>
        [DllImport("__Internal", SetLastError = true)]
        static extern void mono_add_internal_call([MarshalAs(UnmanagedType.LPStr)]
string entrypoint, [MarshalAs(UnmanagedType.FunctionPtr)] IntPtr target);

        public AspxRequestBroker(HostUnloadCallback onHostUnloaded, WriteSysLogCallback onWriteSysLog, IAspxHelper onReceiveInfoFromJxCore)
        {
            this._onHostUnloaded = onHostUnloaded;
            _onWriteSysLog = onWriteSysLog;
            this._helper = onReceiveInfoFromJxCore;

            _os9CheckInternalCall = new Func<IntPtr, bool>(this.os9CheckInternalCall);
            IntPtr mPointer = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(_os9CheckInternalCall);
            mono_add_internal_call("zaltaDor.HostInternalCall::CheckInternalCall", mPointer);

            _os9AspNetReqEnd = new Action<IntPtr, int, bool>(this.os9AspNetReqEnd);
            mPointer = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(_os9AspNetReqEnd);
            mono_add_internal_call("zaltaDor.HostInternalCall::AspNetReqEnd", mPointer);
        }

        /// <summary>
        /// f receives the HostInternalCall instance, since both extern methods are instance
        /// methods; it is not read.
        /// </summary>
        private void os9AspNetReqEnd(IntPtr f, int reqId, bool keepAlive)
        {
            // Outside domain id 0 the call throws, and the helper never sees the request.
            if (AppDomain.CurrentDomain.Id != 0)
                throw new Exception("Domain.Id != 0");
            this._helper.Close(reqId, keepAlive);
        }
        private bool os9CheckInternalCall(IntPtr f)
        {
            return AppDomain.CurrentDomain.Id == 0;
        }

        public void XSendFile(int uid, string path, int offset, int size, byte[] httpHandle, bool initKeep)
        {
            this._helper.X_SendFile(uid, path, offset, size, httpHandle, initKeep);
        }

        public void AddCacheData(int reqId, int time, byte[] sBytes)
        {
            this._helper.AddCacheData(reqId, time, sBytes);
        }

        public void WriteSysLog(string msg)
        {
            this._onWriteSysLog(msg);
        }

        public void HostUnloaded(String siteName, int hostKey, List<IntPtr> freeWorks)
        {
            this._onHostUnloaded(siteName, hostKey, freeWorks);
        }

        public void WriteSiteLog(int reqId, string log)
        {
            this._helper.WriteSiteLog(reqId, log);
        }

        /// <summary>
        /// The proxy route to the same helper Close that AspNetReqEnd reaches through the internal
        /// call.
        /// </summary>
        public void ReqEnd(int reqId, bool isKeep)
        {
            this._helper.Close(reqId, isKeep);
        }
    }
}
