/*
 * Carries the state of an asynchronous read that can target two buffers, each with its own offset
 * and count, plus a running total. Callers store and fetch every value through getter and setter
 * pairs; the class computes nothing itself. IsCompleted reflects only the completed flag, which is
 * separate from done, and CompletedSynchronously is always false. The AutoResetEvent is created
 * unsignaled and nothing in the class sets it, so any waiter depends on outside code.
 */
using System;
using System.Threading;

namespace AspHost
{
    internal sealed class AsyncReadOperation : IAsyncResult
    {
        private byte[] buffer;
        private int offset;
        private int count;
        /// <summary>
        /// Byte count gathered so far, kept only as the caller sets it.
        /// </summary>
        private int total;
        /// <summary>
        /// An optional second target with its own offset and count, kept apart from the first
        /// buffer's values.
        /// </summary>
        private byte[] secondBuffer;
        private int secondOffset;
        private int secondCount;
        /// <summary>
        /// The failed and done flags have no link to the buffers; the caller sets them.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Separate from completed; setting one does not change the other.
        /// </summary>
        private bool done;
        private AsyncCallback callback;

        private object asyncState;
        private WaitHandle waitHandle;
        private bool completed;
        #region Internal Methods
        internal byte[] GetBuffer() { return this.buffer; }
        internal void SetBuffer(byte[] buffer) { this.buffer = buffer; }
        internal int GetOffset() { return this.offset; }
        internal void SetOffset(int offset) { this.offset = offset; }
        internal int GetCount() { return this.count; }
        internal void SetCount(int count) { this.count = count; }
        internal int GetTotal() { return this.total; }
        internal void SetTotal(int total) { this.total = total; }
        internal byte[] GetSecondBuffer() { return this.secondBuffer; }
        internal void SetSecondBuffer(byte[] secondBuffer) { this.secondBuffer = secondBuffer; }
        internal int GetSecondOffset() { return this.secondOffset; }
        internal void SetSecondOffset(int secondOffset) { this.secondOffset = secondOffset; }
        internal int GetSecondCount() { return this.secondCount; }
        internal void SetSecondCount(int secondCount) { this.secondCount = secondCount; }
        internal void SetFailed(bool failed) { this.failed = failed; }
        internal bool IsFailed() { return this.failed; }
        internal void SetDone(bool done) { this.done = done; }
        internal bool IsDone() { return this.done; }
        internal AsyncCallback GetCallback() { return this.callback; }
        internal void SetCallback(AsyncCallback callback) { this.callback = callback; }
        #endregion
        //  Constructor
        public AsyncReadOperation(object state)
        {
            this.asyncState = state;

            this.waitHandle = new AutoResetEvent(false);
        }

        #region Public Properties

        public object AsyncState { get { return this.asyncState; } }
        public WaitHandle AsyncWaitHandle { get { return this.waitHandle; } }
        public bool CompletedSynchronously { get { return false; } }
        public bool IsCompleted { get { return this.completed; } }
        internal void SetCompleted(bool isc) { this.completed = isc; }
        #endregion
    }
}
