/*
 * Reads a request's entity body: it starts from bytes already received with the headers and pulls
 * the rest from a socket, either directly or through a TLS handle. The constructor does one eager
 * read when the initial bytes fall short of the expected length. Read serves buffered bytes first
 * and then receives from the socket. TakeBuffer hands the buffered array over, after which Read
 * goes straight to the socket. A failed receive sets the faulted flag, which makes every later
 * Read throw; Close only sets a flag that makes Read throw.
 */
using System;
using App.IoPolling;

namespace AspHost
{
    internal class AspRequestEntityReader
    {
        /// <summary>
        /// Caps each socket receive in Read; asking for 200000 bytes with enough remaining is
        /// served in pieces of 65536.
        /// </summary>
        private const int MaxReadSize = 65536;
        private readonly int socketHandle;
        private readonly long sslHandle;
        /// <summary>
        /// Holds unread bytes from bufferOffset for bufferedCount bytes; set to null once drained
        /// or taken.
        /// </summary>
        private byte[] buffer;
        private int bufferOffset;
        private int bufferedCount;
        /// <summary>
        /// Bytes still expected from the socket beyond the buffer; -1 when no length was given, and
        /// Read's checks of remaining &lt; 1 then skip the socket entirely.
        /// </summary>
        private int remaining;
        private readonly int expectedLength;
        private bool closed;
        // from content-length
        private bool endReached;
        private bool faulted;

        public AspRequestEntityReader(int socket, long sslHandle, byte[] initialEntity, int expectedLen)
        {
            socketHandle = socket;
            this.sslHandle = sslHandle;
            // A null initial entity becomes an empty array so buffer.Length can be used safely
            // below.
            buffer = initialEntity == null ? new byte[0] : initialEntity;
            bufferOffset = 0;
            bufferedCount = initialEntity == null ? 0 : initialEntity.Length;
            expectedLength = expectedLen;
            // For example, expectedLen 1000 with 300 initial bytes gives remaining 700.
            remaining = (expectedLen >= 0) ? (expectedLen - bufferedCount) : -1;

            // Disable connection close by default
            SetFaulted(false);

            // This request was fully sent by client in the first try
            endReached = bufferedCount >= expectedLen;

            // Nothing to do.. wait for more call (never read zero entity-body)
            if (endReached || remaining < 1)
                return;

            // Drain any entity-body data.
            byte[] buff = new byte[Math.Min(remaining, 32768)];
            var error = 0;
            // ReadFromSocket either fills the whole request or returns -1, so readed here is
            // min(remaining, 32768) or -1; with remaining 700 it is 700.
            int readed = ReadFromSocket(buff, 0, buff.Length, ref error);
            if (readed <= 0)
            {
                SetFaulted(true);
                throw new System.Net.Sockets.SocketException(10054);
            }

            int len = buffer.Length;
            // Grows the buffer to hold the initial and new bytes: 300 + 700 gives a 1000-byte
            // buffer, bufferedCount 1000 and remaining 0, so endReached becomes true.
            Array.Resize<byte>(ref buffer, len + readed);
            Buffer.BlockCopy(buff, 0, buffer, len, readed);
            bufferedCount = buffer.Length;
            remaining = expectedLen - bufferedCount;
            // totalsized reaches end
            endReached = remaining < 1;
        }
        public bool IsEndReached()
        {
            return endReached;
        }

        #region Private Methods
        public bool IsFaulted() { return this.faulted; }
        private void SetFaulted(bool faulted) { this.faulted = faulted; }

        #endregion
        /// <summary>
        /// Returns the whole backing array, including any bytes Read already consumed before
        /// bufferOffset, or null when nothing is buffered; afterwards Read skips straight to the
        /// socket.
        /// </summary>
        public byte[] TakeBuffer()
        {
            if (bufferedCount < 1 || buffer == null || buffer.Length < 1)
                return null;
            byte[] taken = buffer;
            buffer = null;
            bufferedCount = 0;
            bufferOffset = 0;
            return taken;
        }

        /// <summary>
        /// Copies buffered bytes first, then receives the rest. Example: 100 unread buffered bytes,
        /// count 500, remaining 1000 copies 100, receives 400, leaves remaining at 600 and returns
        /// 500.
        /// </summary>
        public int Read(byte[] target, int offset, int count)
        {

            if (this.IsFaulted())
                throw new System.Net.Sockets.SocketException(10057);
            if (closed)
                throw new Exception("'AspRequestEntityReader' is closed.");
            int total = 0;

            // Can this request fill the buffer?
            if (buffer != null && bufferedCount > 0 && buffer.Length != 0)
            {
                total = Math.Min(bufferedCount, count);
                Buffer.BlockCopy(buffer, bufferOffset, target, offset, total);
                bufferOffset += total;
                bufferedCount -= total;
                // Reset buffer
                if (bufferedCount < 1)
                {
                    bufferedCount = 0;
                    bufferOffset = 0;
                    buffer = null;
                }
            }

            // Offset index of the target param
            offset += total;
            // Nothing to do.. wait for more data
            count -= total;
            // Returns early when the target is full or nothing more is expected; a result of 0
            // then tells the caller the body is done.
            if (count < 1 || remaining < 1)
                return total;  // Could be zero if initial entity have all data            

            var error = 0;
            while (count > 0 && remaining > 0)
            {
                // How many bytes we must read
                int tsize = Math.Min(MaxReadSize, count);
                if (remaining != -1)
                    tsize = Math.Min(tsize, remaining);

                int received = ReadFromSocket(target, offset, tsize, ref error);
                // A failed receive after some bytes were copied returns the partial total; with
                // nothing copied, the reader is marked faulted and throws.
                if (received < 1)
                {
                    // Handle aborted request!
                    if (total > 0)
                        break;
                    else
                    {
                        SetFaulted(true);
                        throw new Exception();
                    }
                }

                // Update count's
                offset += received;
                count -= received;
                total += received;
                if (remaining != -1)
                {
                    remaining -= received;
                    if (remaining < 0)
                        remaining = 0;
                }
            }

            return total;
        }

        public void Close()
        {
            if (closed)
                return;
            closed = true;
        }

        /// <summary>
        /// Loops until size bytes are received and returns that count; any shortfall returns -1,
        /// even though the partial bytes are already written into target.
        /// </summary>
        private int ReadFromSocket(byte[] target, int offset, int size, ref int error)
        {
            if (size < 1)
                return -1;

            // With no TLS handle, a wait of up to 15 seconds for readability comes before the
            // first receive.
            if (sslHandle == 0 && UnixSocketApis.WaitReadable(socketHandle, 15000) != 1)
            {
                SetFaulted(true);
                return -1;
            }

            int readed = 0;
            do
            {
                int rec = 0;
                if (sslHandle == 0)
                {
                    rec = UnixSocketApis.ReceiveBytes(socketHandle, target, offset, size, ref error);
                }
                else
                    rec = UnixSocketApis.ReceiveBytesHandle(new IntPtr(sslHandle), target, offset, size);

                // The && binds tighter than ||, so a negative result fails in both modes, but zero
                // bytes fails only without TLS.
                if (rec < 0 || sslHandle == 0 && rec == 0)
                {
                    SetFaulted(true);
                    return -1;
                }

                readed += rec; offset += rec; size -= rec;
                if (size < 1)
                    return readed;
            } while (UnixSocketApis.WaitReadable(socketHandle, 15000) == 1);
            return -1;

        }
    }
}
