/*
 * Tests ChunkFormatter. It encodes chunks, decodes a body fed a few bytes at a time, and rejects
 * malformed size lines.
 */
using System.Text;
using AspHost;
using Xunit;

namespace AspHost.Tests
{
    public class ChunkTests
    {
        private static byte[] Join(params byte[][] parts)
        {
            var all = new System.Collections.Generic.List<byte>();
            foreach (var part in parts)
                all.AddRange(part);
            return all.ToArray();
        }

        [Fact]
        public void EncodesAChunkAndTheLastChunk()
        {
            Assert.Equal("5\r\nhello\r\n", Encoding.ASCII.GetString(ChunkFormatter.EncodeText("hello", Encoding.ASCII)));
            // 300 is 0x12c, and the size is written in lower-case hex.
            Assert.Equal("12c\r\n", Encoding.ASCII.GetString(ChunkFormatter.EncodeChunkSize(300)));
            // A zero-length chunk is the last chunk, "0\r\n\r\n".
            Assert.Equal("0\r\n\r\n", Encoding.ASCII.GetString(ChunkFormatter.EncodeChunk(new byte[0], 0, 0)));
        }

        [Fact]
        public void DecodesABodySplitAcrossReads()
        {
            byte[] body = new byte[300];
            for (int i = 0; i < body.Length; i++)
                body[i] = (byte)('a' + i % 26);
            // The wire holds a 300-byte chunk, a 4-byte "tail" chunk and the last chunk.
            byte[] wire = Join(ChunkFormatter.EncodeChunk(body, 0, 300), ChunkFormatter.EncodeText("tail", Encoding.ASCII), ChunkFormatter.GetEmptyChunk());

            var decoder = new ChunkFormatter.ChunkDecoder();
            var result = new System.Collections.Generic.List<byte>();
            // Three bytes per call splits size lines, data and CRLFs across calls, so the decoder
            // must keep its state between calls.
            for (int i = 0; i < wire.Length; i += 3)
            {
                byte[] part = decoder.Decode(wire, i, System.Math.Min(3, wire.Length - i));
                if (part != null)
                    result.AddRange(part);
            }
            Assert.True(decoder.IsCompleted());
            Assert.False(decoder.IsErrored());
            Assert.Equal(Encoding.ASCII.GetString(body) + "tail", Encoding.ASCII.GetString(result.ToArray()));
            // Once complete, the decoder returns null for more input until it is reset.
            Assert.Null(decoder.Decode(Encoding.ASCII.GetBytes("5\r\nhello\r\n")));

            decoder.Reset();
            // After Reset, the same decoder decodes a new body.
            Assert.Equal("hello", Encoding.ASCII.GetString(decoder.Decode(Encoding.ASCII.GetBytes("5\r\nhello\r\n"))));
        }

        [Theory]
        [InlineData("zz\r\nhello\r\n")]
        [InlineData("\r\nhello\r\n0\r\n")]
        [InlineData("abcdefghij\r\n")]
        public void RefusesBadChunks(string wire)
        {
            var decoder = new ChunkFormatter.ChunkDecoder();
            Assert.Null(decoder.Decode(Encoding.ASCII.GetBytes(wire)));
            Assert.True(decoder.IsErrored());
        }
    }
}
