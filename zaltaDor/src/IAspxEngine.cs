/*
 * Lists what a hosted site engine exposes: its domain, key and settings, unloading, OWIN setup and
 * native hooks.
 */
using System;
using System.Collections;

namespace zaltaDor
{
    public interface IAspxEngine
    {
        void UnloadAspxHost();
        ArrayList AspxExtFromWebconfig { get; }
        int MaxRequestLength { get; }
        AppDomain Domain { get; }
        int HostKey { get; }
        void OwinInit(string config);
        IntPtr GetAspProcessFunction();
        void SetTimeAddress(Int64 addr);
    }
}
