using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Mono.Unix.Native;

namespace AspHost
{
    /// <summary>
    /// Facts about the operating system the host runs on, the millisecond clock, and the
    /// "Name: value" header lines of a request block.
    /// </summary>
    internal static class Platform
    {
        private static readonly bool isLinux = File.Exists("/proc/self/stat");

        /// <summary>
        /// Extensions that ASP.NET maps to its own handlers, without the dot.
        /// </summary>
        public static readonly HashSet<string> BuiltInSuffixes = new HashSet<string>(
            new[] { "aspx", "ashx", "asmx", "ascx", "axd", "asax", "master", "skin", "browser", "sitemap", "config", "cs", "vb", "resx", "resources", "svc", "soap", "rem" },
            StringComparer.OrdinalIgnoreCase);

        [DllImport("libc", EntryPoint = "getrlimit", SetLastError = true)]
        private static extern unsafe int GetRLimit(int resource, ulong* limits);

        /// <summary>
        /// True where epoll exists (Linux).
        /// </summary>
        public static bool IsUnix()
        {
            return isLinux;
        }

        /// <summary>
        /// True on Linux, where TCP_CORK and Linux sendfile apply.
        /// </summary>
        public static bool IsLinux()
        {
            return isLinux;
        }

        /// <summary>
        /// Milliseconds of a monotonic clock.
        /// </summary>
        public static long NowMs()
        {
            return System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
        }

        /// <summary>
        /// The process's open-file limit (RLIMIT_NOFILE is 7 on Linux and 8 on the BSDs).
        /// </summary>
        public static unsafe long GetMaxFd()
        {
            ulong* limits = stackalloc ulong[2];
            if (GetRLimit(isLinux ? 7 : 8, limits) != 0)
                return 1024;
            return (long)limits[0];
        }

        /// <summary>
        /// The folder of this assembly, ending in '/'.
        /// </summary>
        public static string AssemblyDirectory()
        {
            return Path.GetDirectoryName(typeof(Platform).Assembly.Location) + "/";
        }

        /// <summary>
        /// The dotted IPv4 text of a sin_addr value.
        /// </summary>
        public static string FormatIPv4(uint address)
        {
            return new System.Net.IPAddress(address).ToString();
        }

        /// <summary>
        /// A short description of the operating system for the Server header, such as "(Linux)".
        /// </summary>
        public static string OsDescription()
        {
            Utsname name;
            if (Syscall.uname(out name) != 0)
                return "(Unix)";
            return "(" + name.sysname + ")";
        }

        /// <summary>
        /// The value bytes of the "Key: value\r\n" line in a header block, the name matched
        /// without case; null when there is no such line.
        /// </summary>
        public static unsafe byte[] FindValue(byte* block, byte[] key, int length)
        {
            int start = 0;
            while (start < length)
            {
                int end = start;
                while (end < length && block[end] != '\n')
                    end++;
                int i = 0;
                while (i < key.Length && start + i < end && char.ToLowerInvariant((char)block[start + i]) == char.ToLowerInvariant((char)key[i]))
                    i++;
                if (i == key.Length && start + i < end && block[start + i] == ':')
                {
                    int from = start + i + 1, to = end;
                    while (from < to && block[from] == ' ')
                        from++;
                    while (to > from && (block[to - 1] == '\r' || block[to - 1] == ' '))
                        to--;
                    byte[] value = new byte[to - from];
                    Marshal.Copy((IntPtr)(block + from), value, 0, value.Length);
                    return value;
                }
                start = end + 1;
            }
            return null;
        }

        public static unsafe NameValueCollection ParsePairs(byte[] data)
        {
            if (data == null)
                return new NameValueCollection();
            fixed (byte* ptr = data)
                return ParsePairs(ptr, data.Length, Encoding.ASCII);
        }

        /// <summary>
        /// The "Name: value" lines of a header block; blank lines and lines without ':' are left
        /// out.
        /// </summary>
        public static unsafe NameValueCollection ParsePairs(byte* block, int length, Encoding encoding)
        {
            NameValueCollection pairs = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            if (length < 1)
                return pairs;
            foreach (string line in encoding.GetString(block, length).Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon < 1)
                    continue;
                pairs.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
            }
            return pairs;
        }

        /// <summary>
        /// The pairs as "Name: value\r\n" lines, followed by tail.
        /// </summary>
        public static string JoinPairs(NameValueCollection pairs, string tail)
        {
            StringBuilder text = new StringBuilder();
            foreach (string name in pairs)
            {
                foreach (string value in pairs.GetValues(name))
                    text.Append(name).Append(": ").Append(value).Append("\r\n");
            }
            return text.Append(tail).ToString();
        }
    }
}
