/*
 * Lays out a request block in unmanaged memory the way the server fills it, then reads it back
 * through SharedMemoryBlock. The block holds raw bytes, header indices, the length-prefixed
 * request line, the connection record and the body bytes already received. Other tests reuse
 * FillBlock to build an AspxWorkerRequest.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using AspHost;
using Xunit;

namespace AspHost.Tests
{
    public unsafe class RequestBlockTests
    {
        // A block laid out as the server fills it: the raw request bytes in the data region, the
        // header lines after the request line, and two body bytes already received.
        internal static IntPtr FillBlock(string raw, string requestLine)
        {
            // All 4096 bytes are zeroed first, so any field that FillBlock does not set reads as
            // zero.
            IntPtr block = Marshal.AllocHGlobal(4096);
            byte* p = (byte*)block;
            for (int i = 0; i < 4096; i++)
                p[i] = 0;
            byte[] data = Encoding.ASCII.GetBytes(raw);
            Marshal.Copy(data, 0, block + SharedMemoryBlock.DataRegionOffset, data.Length);
            // start falls just after the request line's CRLF and end just after the blank line.
            // For "POST /a.aspx HTTP/1.1" that gives start = 21 + 2 = 23. Bytes after end are the
            // body bytes already received, here "ab".
            int start = raw.IndexOf("\r\n") + 2;
            int end = raw.IndexOf("\r\n\r\n") + 4;
            SharedMemoryBlock.SetHeaderIndices(p, (short)data.Length, (short)start, (short)(end - start));
            SharedMemoryBlock.WriteLengthPrefixed(p, Encoding.ASCII.GetBytes(requestLine));
            SharedMemoryBlock.WriteRecord(p, 7, 12, 0, 0x0100007F, 0x0200007F, 80, 40000, 5, true);
            return block;
        }

        [Fact]
        public void ReadsRequestLineHeadersRecordAndBodyBytes()
        {
            IntPtr block = FillBlock("POST /a.aspx HTTP/1.1\r\nHost: x\r\nContent-Length: 5\r\nX-Two: a\r\nX-Two: b\r\n\r\nab", "POST /a.aspx HTTP/1.1");
            byte* p = (byte*)block;
            try
            {
                Assert.Equal("POST /a.aspx HTTP/1.1", Encoding.ASCII.GetString(SharedMemoryBlock.ReadLengthPrefixed(p)));

                var headers = SharedMemoryBlock.ReadPairs(p, Encoding.ASCII);
                // The two X-Two lines merge under one key with two values, giving three keys.
                // Lookups ignore case.
                Assert.Equal(3, headers.Count);
                Assert.Equal("5", headers["content-length"]);
                Assert.Equal(new[] { "a", "b" }, headers.GetValues("X-Two"));
                Assert.Equal("5", SharedMemoryBlock.ReadDecodedText(p, "CONTENT-LENGTH"));
                // A name that is only a prefix of a header ("Content") gives an empty string, not
                // null.
                Assert.Equal("", SharedMemoryBlock.ReadDecodedText(p, "Content"));

                int id = 0, socket = 0, localPort = 0, remotePort = 0, count = 0;
                long secure = -1;
                uint local = 0, remote = 0;
                bool keep = false;
                SharedMemoryBlock.ReadRecord(p, ref id, ref socket, ref secure, ref local, ref remote, ref localPort, ref remotePort, ref count, ref keep);
                Assert.Equal(new object[] { 7, 12, 0L, 80, 40000, 5, true }, new object[] { id, socket, secure, localPort, remotePort, count, keep });
                Assert.Equal("127.0.0.1", Platform.FormatIPv4(local));
                Assert.Equal("127.0.0.2", Platform.FormatIPv4(remote));
                Assert.Equal(7, SharedMemoryBlock.ReadRequestId(p));
                Assert.Equal(12, SharedMemoryBlock.ReadSocket(p));

                // After ClearHeader the block no longer yields unconsumed bytes or header pairs;
                // both reads return null.
                Assert.Equal("ab", Encoding.ASCII.GetString(SharedMemoryBlock.ReadUnconsumed(p)));
                SharedMemoryBlock.ClearHeader(p);
                Assert.Null(SharedMemoryBlock.ReadUnconsumed(p));
                Assert.Null(SharedMemoryBlock.ReadPairs(p));
            }
            finally
            {
                Marshal.FreeHGlobal(block);
            }
        }
    }
}
