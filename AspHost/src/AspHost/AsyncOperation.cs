/*
 * Carries the state of an asynchronous operation over a list of buffer segments. The failed,
 * cancelled and completed flags and the callback are all set by callers through setters, and
 * nothing here signals the wait handle. CompletedSynchronously is always false.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace AspHost
{

    internal sealed class AsyncOperation : IAsyncResult
    {
        internal IList<BufferSegment> Segments;
        private bool failed;

        private bool cancelled;
        private AsyncCallback callback;
        private object asyncState;
        private WaitHandle waitHandle;
        private bool completed;

        //  Constructor
        public AsyncOperation(object state)
        {
            this.asyncState = state;

            // The AutoResetEvent starts unsignaled.
            this.waitHandle = new AutoResetEvent(false);
        }
        /// <summary>
        /// The finalizer only drops references; it does not close the wait handle.
        /// </summary>
        ~AsyncOperation()
        {
            this.Segments = null;

            if (this.waitHandle != null)
                this.waitHandle = null;
        }
        #region Public Properties

        public object AsyncState { get { return this.asyncState; } }
        public WaitHandle AsyncWaitHandle { get { return this.waitHandle; } }
        public bool CompletedSynchronously { get { return false; } }
        public bool IsCompleted { get { return this.completed; } }
        internal bool IsFailed() { return this.failed; }
        internal void SetFailed(bool failed) { this.failed = failed; }
        internal bool IsCancelled() { return this.cancelled; }
        internal void SetCancelled(bool cancelled) { this.cancelled = cancelled; }
        internal AsyncCallback GetCallback() { return this.callback; }
        internal void SetCallback(AsyncCallback callback) { this.callback = callback; }
        #endregion
        internal void SetCompleted(bool isc) { this.completed = isc; }
    }
}
