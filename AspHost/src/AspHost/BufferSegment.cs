namespace AspHost
{
    /// <summary>
    /// One buffer of a vectored write: the bytes, the offset of the first byte not yet sent and
    /// the count still to send.
    /// </summary>
    internal sealed class BufferSegment
    {
        public byte[] Buffer;
        public int Offset;
        public int Count;
    }
}
