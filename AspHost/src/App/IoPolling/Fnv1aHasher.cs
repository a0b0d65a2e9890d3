namespace App.IoPolling
{
    /// <summary>
    /// Signature for the delegate method used to receive lifecycle stage changes
    /// </summary>
    /// <param name="stage">New stage</param>
    /// <param name="state">Associated state</param>
    public delegate void LifecycleChangedHandler(LifecycleStage stage, object state);
    /// <summary>
    /// The lifecycle stage of an object.
    /// </summary>
    public enum LifecycleStage
    {
        Open = 1,
        Opening = 2,
        /// <summary>
        /// Closed is zero, so it is the default value of an uninitialized LifecycleStage.
        /// </summary>
        Closed = 0,
        Unknown = -1,
    }
    internal sealed class Fnv1aHasher
    {
        internal static uint ComputeHash(string value)
        {
            uint hash = 0;
            // A null string hashes to 0, while an empty string returns the offset basis
            // 2166136261.
            if (value != null)
            {
                unchecked
                {
                    hash = 2166136261u;
                    for (int i = 0; i < value.Length; i++)
                    {
                        // Each whole UTF-16 code unit is XORed in, not its bytes, so non-ASCII
                        // text hashes differently from byte-wise FNV-1a. The multiply wraps modulo
                        // 2^32 under unchecked.
                        hash = (value[i] ^ hash) * 16777619u;
                    }
                }
            }
            return hash;
        }
    }
}
