/*
 * Holds the host's fixed names, paths, buffer sizes, an operation mode, option flags and a
 * parameter slot.
 */
using System;

namespace AspHost
{
    internal class ServerConstants
    {
        public const string ServerName = "Quarino";

        public const string Version = "5.8.2.16";

        public const string TempDirectory = "/tmp/jws-asp-temp";

        public const int SmallBufferSize = 128;

        public const int LargeBufferSize = 1024 * 5;

        /// <summary>
        /// 2048 + 64 is 2112 bytes.
        /// </summary>
        public const int HeaderBufferSize = (2048 + 64);

        public const string HttpVersion = "HTTP/1.1";

        public const string RuntimeDirectory = "/var/run/quarino/";

        /// <summary>
        /// Each socket and pid path is built by appending a file name to RuntimeDirectory, so
        /// moving that folder moves them all.
        /// </summary>
        public const string MessageSocketPath = RuntimeDirectory + "jwsmsg_socket";

        public const string PhpServerSocketPath = RuntimeDirectory + "phpsvr";

        public const string LogSocketPath = RuntimeDirectory + "jwslog_socket";

        public const string PidFilePath = RuntimeDirectory + "jws.pid";

        public enum OperationMode : byte
        {
            Primary = 0x01,

            Secondary = 0x02
        }

        /// <summary>
        /// [Flags] lets the options be combined with '|' and tested bit by bit; None is the empty
        /// set.
        /// </summary>
        [Flags]
        public enum OptionFlags : byte
        {
            None = 0x00,

            Option1 = 0x01,

            Option2 = 0x02,

            Option4 = 0x04,

            Option64 = 0x40,

            Option128 = 0x80
        }

        public struct ParamSlot
        {
            public int Index;

            public bool IsSet;
        }
    }
}
