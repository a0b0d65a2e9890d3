/*
 * Builds and parses HTTP-style chunked transfer framing over byte arrays. The static encoders wrap
 * a payload as a hex size line, CR LF, the payload and a trailing CR LF, or return a fixed
 * terminating chunk when there is nothing to send. The nested decoder is stateful: it is fed
 * arbitrary slices of a stream, carries incomplete bytes between calls, and stops for good once it
 * sees the zero-size chunk or a framing error, until Reset is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

// ReSharper disable once CheckNamespace
namespace AspHost
{
    internal static class ChunkFormatter
    {
        /// <summary>
        /// Shared static array returned for empty input and by GetEmptyChunk, so every caller
        /// receives the same instance.
        /// </summary>
        private static readonly byte[] LastChunk = { 48, 13, 10, 13, 10 };

        public static byte[] GetEmptyChunk()
        {
            return LastChunk;
        }

        public static byte[] EncodeText(string text)
        {
            return EncodeText(text, Encoding.Default);
        }

        public static byte[] EncodeText(string text, Encoding encoding)
        {
            var data = encoding.GetBytes(text);
            return EncodeChunk(data, 0, data.Length);
        }

        /// <summary>
        /// A null or empty buffer, or a zero count, yields the terminating chunk rather than a
        /// zero-length data chunk. Example: count 26 gives hex "1a", so the output is 2 + 26 + 4 =
        /// 32 bytes.
        /// </summary>
        public static byte[] EncodeChunk(byte[] buffer, int offset, int count)
        {
            if (buffer == null || buffer.Length < 1 || count == 0)
            {
                return LastChunk;
            }

            var hex = count.ToString("x", CultureInfo.InvariantCulture);
            var hexLen = hex.Length;
            // The 4 extra bytes are the CR LF after the size line and the CR LF after the payload.
            var len = hexLen + count + 4;
            var data = new byte[len];
            var index = WriteSizeLine(data, hex);
            Buffer.BlockCopy(buffer, offset, data, index, count);
            data[len - 2] = 13;
            data[len - 1] = 10;

            return data;
        }

        /// <summary>
        /// Writes only the size line, for callers that send the payload and its closing CR LF
        /// separately. Example: 255 becomes "ff" plus CR LF, 4 bytes.
        /// </summary>
        public static byte[] EncodeChunkSize(int size)
        {
            var hex = size.ToString("x", CultureInfo.InvariantCulture);
            var len = hex.Length;
            var data = new byte[len + 2];
            for (var i = 0; i < len; i++)
            {
                data[i] = (byte)hex[i];
            }

            data[len++] = 13;
            data[len] = 10;
            return data;
        }

        /// <summary>
        /// Accepts digits and upper- or lower-case letters A to F, each shifting in one nibble, so
        /// "1F" gives 1*16+15 = 31. Any other byte throws FormatException, and an empty sequence
        /// returns 0.
        /// </summary>
        private static int ParseHex(IEnumerable<byte> digits)
        {
            if (digits == null)
            {
                throw new ArgumentNullException(nameof(digits));
            }

            var num = 0;
            foreach (var item in digits)
            {
                // Checked before shifting, so the next four-bit shift cannot overflow int.
                if (num > (int.MaxValue >> 4))
                {
                    throw new FormatException();
                }

                if (item > 47 && item < 58)
                {
                    num = (num << 4) + (item - 48);
                }
                else
                {
                    if (item > 64 && item < 71)
                    {
                        num = (num << 4) + (item - 55);
                    }
                    else
                    {
                        if (item <= 96 || item >= 103)
                        {
                            throw new FormatException();
                        }

                        num = (num << 4) + (item - 87);
                    }
                }
            }

            return num;
        }

        /// <summary>
        /// Returns the index just past the CR LF, where EncodeChunk starts copying the payload.
        /// </summary>
        private static int WriteSizeLine(byte[] target, string hex)
        {
            var len = hex.Length;
            for (var i = 0; i < len; i++)
            {
                target[i] = (byte)hex[i];
            }

            target[len++] = 13;
            target[len++] = 10;
            return len;
        }

        /// <summary>
        /// Holds one stream's state: bytes left over from the previous call, and the two terminal
        /// flags that make further Decode calls return null.
        /// </summary>
        public class ChunkDecoder
        {
            private byte[] pending;

            private bool errored;

            private bool completed;

            public byte[] Decode(byte[] buffer)
            {
                return Decode(buffer, 0, buffer.Length);
            }

            public byte[] Decode(byte[] buffer, int offset, int count)
            {
                if (IsCompleted() || IsErrored())
                {
                    return null;
                }

                // Fewer than 5 bytes in total are only buffered, since no complete chunk can be
                // judged yet.
                if (count + (pending == null ? 0 : pending.Length) < 5)
                {
                    if (pending == null)
                    {
                        pending = new byte[count];
                        Buffer.BlockCopy(buffer, offset, pending, 0, count);
                        return null;
                    }

                    var len = pending.Length;
                    Array.Resize(ref pending, len + count);
                    Buffer.BlockCopy(buffer, offset, pending, len, count);
                    return null;
                }

                // Without pending bytes the caller's buffer is read in place using its own offset;
                // otherwise pending and new bytes are joined into a fresh array indexed from zero.
                var data = buffer;
                if (pending != null)
                {
                    data = new byte[pending.Length + count];
                    Buffer.BlockCopy(pending, 0, data, 0, pending.Length);
                    Buffer.BlockCopy(buffer, offset, data, pending.Length, count);
                    pending = null;
                    offset = 0;
                    count = data.Length;
                }

                // Payloads of every complete chunk in this call are concatenated here, so one call
                // can return several chunks' data or null when none finished.
                byte[] result = null;
                while (true)
                {
                    if (count == 0)
                    {
                        break;
                    }

                    var chunkRes = DecodeNext(data, offset, count);
                    if (chunkRes.Info == DecodState.Ok)
                    {
                        var len = chunkRes.Data.Length;
                        if (result == null)
                        {
                            result = new byte[len];
                            Buffer.BlockCopy(chunkRes.Data, 0, result, 0, len);
                        }
                        else
                        {
                            var resLen = result.Length;
                            Array.Resize(ref result, resLen + len);
                            Buffer.BlockCopy(chunkRes.Data, 0, result, resLen, len);
                        }

                        offset += chunkRes.ChunkedLen;
                        count -= chunkRes.ChunkedLen;
                    }
                    else
                    {
                        if (chunkRes.Info == DecodState.Complete)
                        {
                            // Bytes after the terminating chunk are not kept, and pending is not
                            // refilled.
                            return result;
                        }

                        if (chunkRes.Info == DecodState.Err)
                        {
                            // An error discards any payload already gathered in this call.
                            return null;
                        }

                        if (chunkRes.Info == DecodState.WaitNext)
                        {
                            break;
                        }
                    }
                }

                // Reached on WaitNext or when the input was consumed exactly; the unread tail,
                // possibly empty, is prepended to the next call's bytes.
                pending = new byte[count];
                Buffer.BlockCopy(data, offset, pending, 0, count);
                return result;
            }

            /// <summary>
            /// Looks at a single chunk starting at offset and reports Ok with its payload and total
            /// framed length, WaitNext when more bytes are needed, Complete for the zero-size
            /// chunk, or Err.
            /// </summary>
            private DecodResult DecodeNext(byte[] buffer, int offset, int count)
            {
                var ret = new DecodResult();
                var firNormIdx = 0;

                // get first '\r\n'
                var tryLen = count > 6 ? 7 : count;
                // Only the first 7 bytes are searched, so the CR must sit at index 1 to 6,
                // allowing at most 6 hex digits in a size line.
                for (var j = 0; j < tryLen && j + 1 < count; j++)
                {
                    if (buffer[j + offset] == (byte)'\r' && buffer[j + offset + 1] == '\n')
                    {
                        // The CR index equals the number of hex digits before it.
                        firNormIdx = j;
                        break;
                    }
                }

                // A size line cut short by the end of a read waits for more bytes.
                if (firNormIdx < 1 && count < 7 && buffer[offset] != (byte)'\r')
                {
                    ret.Info = DecodState.WaitNext;
                    return ret;
                }

                // Either the line starts with CR (no digits), or 7 or more bytes arrived without a
                // CR LF in range; both are treated as malformed.
                if (firNormIdx < 1)
                {
                    ret.Info = DecodState.Err;
                    SetErrored(true);
                    return ret;
                }

                // until first '\r\n'
                var hexBuff = new byte[firNormIdx];
                Buffer.BlockCopy(buffer, offset, hexBuff, 0, hexBuff.Length);

                // get len
                int chunkLen;
                try
                {
                    // A size line with extensions or other non-hex bytes makes ParseHex throw,
                    // which is turned into an error here.
                    chunkLen = ParseHex(hexBuff);
                }
                catch
                {
                    ret.Info = DecodState.Err;
                    SetErrored(true);
                    return ret;
                }

                if (chunkLen < 0)
                {
                    ret.Info = DecodState.Err;
                    SetErrored(true);
                    return ret;
                }

                // last chunk
                if (chunkLen == 0)
                {
                    // Only checks that the remaining bytes end in CR LF; trailer content between
                    // the size line and that end is not parsed. Example: "0\r\n\r\n" completes.
                    if (buffer[offset + count - 2] == '\r' && buffer[offset + count - 1] == '\n')
                    {
                        SetCompleted(true);

                        ret.Info = DecodState.Complete;
                        return ret;
                    }

                    ret.Info = DecodState.WaitNext;
                    return ret;
                }

                // Summed as long so a large size cannot overflow before being compared with the
                // available bytes.
                if ((long)firNormIdx + 2 + chunkLen + 2 > count)
                {
                    ret.Info = DecodState.WaitNext;
                    return ret;
                }

                // Absolute index of the CR LF expected right after the payload. Example:
                // "5\r\nhello\r\n" has the size line CR at 1, so with offset 0 this is 8 and moved
                // becomes 10.
                var secNormIdx = firNormIdx + 2 + chunkLen + offset;
                if (buffer[secNormIdx] != (byte)'\r' || buffer[secNormIdx + 1] != '\n')
                {
                    SetErrored(true);
                    ret.Info = DecodState.Err;
                    return ret;
                }

                var res = new byte[chunkLen];
                Buffer.BlockCopy(buffer, offset + firNormIdx + 2, res, 0, res.Length);
                var moved = firNormIdx + 2 + chunkLen + 2;

                ret.Info = DecodState.Ok;
                ret.Data = res;
                ret.ChunkedLen = moved;
                return ret;
            }

            /// <summary>
            /// Clears leftover bytes and both flags so the same decoder can start a new stream.
            /// </summary>
            public void Reset()
            {
                pending = null;
                SetCompleted(false);
                SetErrored(false);
            }

            public bool IsErrored()
            {
                return errored;
            }

            private void SetErrored(bool value)
            {
                errored = value;
            }

            public bool IsCompleted()
            {
                return completed;
            }

            private void SetCompleted(bool value)
            {
                completed = value;
            }

            /// <summary>
            /// Data and ChunkedLen are filled only when Info is Ok.
            /// </summary>
            private struct DecodResult
            {
                public DecodState Info;

                public byte[] Data;

                public int ChunkedLen;
            }

            private enum DecodState
            {
                Ok,

                Err,

                WaitNext,

                Complete
            }
        }
    }
}
