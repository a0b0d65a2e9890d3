/*
 * Keeps a process-wide cache of virtual-to-physical path mappings in a dictionary guarded by a
 * reader-writer lock, so lookups can run in parallel while adds are serialized. Entries are added
 * but never replaced, and once more than 10000 are held, the whole dictionary is cleared before
 * the next add. Lock failures are swallowed: AddEntry drops the entry and GetEntry returns an
 * empty string, which MapPath treats as a miss.
 */
namespace AspHost
{
	using System;
	using System.Collections.Generic;
	using System.Threading;

	sealed class PathMapCache : IDisposable
    {
        readonly Dictionary<string, string> mPathCache = new Dictionary<string, string>();
        readonly ReaderWriterLockSlim mLock = new ReaderWriterLockSlim();
		bool mIsDisposed = false;

		public void AddEntry(string vPath, string pPath)
        {
            if (string.IsNullOrEmpty(vPath) || string.IsNullOrEmpty(pPath)) return;

            bool isOK = false;
            try
            {
                mLock.EnterWriteLock(); isOK = true;
                // The first mapping stored for a path wins; a later add with the same key is
                // ignored.
                if (mPathCache.ContainsKey(vPath)) return;
                if (mPathCache.Count > 10000)  // max path cache count.
                    mPathCache.Clear();
                mPathCache.Add(vPath, pPath);
            }
            catch { return; }
            finally
            {
                // isOK shows that the lock was entered, so an exception thrown by EnterWriteLock
                // never leads to an exit without a matching enter.
                if (isOK || mLock.IsWriteLockHeld)
                    mLock.ExitWriteLock();
            }
        }

        public string GetEntry(string vPath)
        {
            if (string.IsNullOrEmpty(vPath)) return "";
            {
                bool isOK = false;
                try
                {
                    mLock.EnterReadLock(); isOK = true;
					string s;
#pragma warning disable 168
					mPathCache.TryGetValue(vPath, out s);
#pragma warning restore 168
					// s is null on a miss; MapPath treats null and "" the same.
					return s;
				}
				catch { return ""; }
				finally
				{
					if (isOK || mLock.IsReadLockHeld)
						mLock.ExitReadLock();
				}
			}
		}

		~PathMapCache()
		{
			// The finalizer releases the lock if Dispose was never called; mIsDisposed keeps a
			// second call from disposing it again.
			Dispose();
		}

		public void Dispose()
		{
			if (mIsDisposed) return;
			mIsDisposed = true;
			mLock.Dispose();
		}
    }
}
