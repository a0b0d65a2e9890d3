using zaltaDor;
using System.Text;

namespace AspHost
{
    interface IHostResponse
    {
        string PhysicalPath { get; }
        /// <summary>
        /// Sets the name that SiteName returns.
        /// </summary>
        void SetSiteName(string value);
        string VirtualPath { get; }
        string SiteName { get; }
        /// <summary>
        /// The request id comes first and the cache time last, unlike the order in
        /// IAspxRequestBroker.AddCacheData.
        /// </summary>
        void AddCacheData(int requestId, byte[] data, int cacheTime);
        void WriteSysLog(string message);
        bool IsHttpHandlersUrl(string verb, string absolutePath);
        void End(int requestId, bool keepAlive = false);
        Encoding ResponseEncoding { get; }
        PathMapCache PathCache { get; }
        void Attach(IAspxRequestBroker broker);
        long TickCount { get; }
    }
}
