namespace AspHost
{
    /// <summary>
    /// One buffer of a vectored write: the bytes (A), the offset of the first byte not yet sent
    /// (dg) and the count still to send (a).
    /// </summary>
    internal sealed class BufferSegment
    {
        public byte[] A;
        public int dg;
        public int a;
    }
}
