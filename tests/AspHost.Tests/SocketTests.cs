/*
 * Exercises the UnixSocketApis wrappers and SocketStream on connected Unix socket pairs. One end
 * is set up or read, and the other end sends, shuts down or closes. WithPair closes both
 * descriptors even when a test fails.
 */
using System;
using System.Threading;
using App.IoPolling;
using Xunit;

namespace AspHost.Tests
{
    /// <summary>
    /// The socket calls and the socket stream that requests and the OWIN job read and write through.
    /// </summary>
    public unsafe class SocketTests
    {
        private static void WithPair(Action<int, int> test)
        {
            int a = 0, b = 0;
            Assert.True(UnixSocketApis.CreateSocketPair(ref a, ref b));
            try
            {
                test(a, b);
            }
            finally
            {
                UnixSocketApis.Close(a);
                UnixSocketApis.Close(b);
            }
        }

        [Fact]
        public void SetsSocketOptionsAndCountsPendingBytes()
        {
            WithPair((a, b) =>
            {
                int size = 0, pending = 0;
                bool reuse = false;
                Assert.Equal(0, UnixSocketApis.SetSendBuffer(a, 65536));
                UnixSocketApis.GetSendBuffer(a, ref size);
                // The kernel may round the buffer size up, so only a lower bound is checked.
                Assert.True(size >= 65536);
                Assert.Equal(0, UnixSocketApis.SetReceiveBuffer(a, 65536));
                Assert.Equal(0, UnixSocketApis.SetReuseAddr(a, true));
                UnixSocketApis.GetReuseAddr(a, ref reuse);
                Assert.True(reuse);
                Assert.Equal(0, UnixSocketApis.SetLinger(a, true, 5));

                byte* data = stackalloc byte[3];
                UnixSocketApis.Send(b, data, (IntPtr)3, 0);
                // The three bytes sent from b are counted as pending on a before anything reads
                // them.
                Assert.Equal(0, UnixSocketApis.GetPendingBytes(a, ref pending));
                Assert.Equal(3, pending);
            });
        }

        [Fact]
        public void AStreamTakesTimeoutsAndReadsToTheEnd()
        {
            WithPair((a, b) =>
            {
                // Nothing has been sent on the socket, yet the first ReadByte returns 'x'. The
                // bytes passed to the constructor are therefore read before socket data.
                SocketStream stream = new SocketStream(a, 0, new byte[] { (byte)'x' });
                stream.ReadTimeout = 2500;
                stream.WriteTimeout = 1500;
                Assert.Equal(2500, stream.ReadTimeout);
                Assert.Equal(1500, stream.WriteTimeout);
                Assert.Equal('x', stream.ReadByte());
                // Shutting down b's write side ends the stream, so the next ReadByte returns -1.
                UnixSocketApis.Shutdown(b, UnixSocketApis.ShutdownWrite);
                Assert.Equal(-1, stream.ReadByte());
            });
        }

        [Fact]
        public void AWriteThatThePeerCutsOffThrows()
        {
            int a = 0, b = 0;
            Assert.True(UnixSocketApis.CreateSocketPair(ref a, ref b));
            // In blocking mode the 8 << 20 = 8388608-byte write stalls once the socket buffers
            // fill. When b closes after 500 ms, the write fails and throws.
            UnixSocketApis.SetNonBlocking(a, false);
            SocketStream stream = new SocketStream(a, 0, null);
            new Thread(() => { Thread.Sleep(500); UnixSocketApis.Close(b); }).Start();
            Assert.ThrowsAny<Exception>(() => stream.Write(new byte[8 << 20], 0, 8 << 20));
            UnixSocketApis.Close(a);
        }
    }
}
