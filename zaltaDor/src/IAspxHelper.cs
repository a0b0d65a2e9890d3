/*
 * Declares the request operations the broker forwards to: closing, site logging, file sending and
 * cache data.
 */
namespace zaltaDor
{
    public interface IAspxHelper
    {
        void Close(int reqId, bool isKeepAlive);
        void WriteSiteLog(int reqId, string log);
        void X_SendFile(int reqId, string path, int offset, int size, byte[] httpHandle, bool initKeep);
        void AddCacheData(int reqId, int cacheTime, byte[] sBytes);
    }
}
