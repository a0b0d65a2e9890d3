/*
 * Declares two instance methods with no managed body. The runtime binds them by full name to the
 * functions AspxRequestBroker registers: one ends a request, the other reports whether the caller
 * runs in domain 0.
 */
namespace zaltaDor
{
    public sealed class HostInternalCall
    {
        [System.Security.SuppressUnmanagedCodeSecurity]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall | System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public extern void AspNetReqEnd(int reqId, bool keepAlive);

        [System.Security.SuppressUnmanagedCodeSecurity]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall | System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public extern bool CheckInternalCall();
    }
}
