using zaltaDor;
using System.Text;

namespace AspHost
{
    interface IHostResponse
    {
        string Method { get; }
        /// <summary>
        /// Write-only; the phrase can be set but not read back through this interface.
        /// </summary>
        void ReasonPhrase(string value);
        string Path { get; }
        string Protocol { get; }
        /// <summary>
        /// The start offset comes before the buffer, unlike the order in Stream.Write.
        /// </summary>
        void Write(int index, byte[] buffer, int count);
        void Redirect(string url);
        bool ContainsHeader(string name, string value);
        void End(int status, bool flag = false);
        Encoding ResponseEncoding { get; }
        PathMapCache Context { get; }
        void Attach(IAspxRequestBroker broker);
        long ContentLength { get; }
    }
}
