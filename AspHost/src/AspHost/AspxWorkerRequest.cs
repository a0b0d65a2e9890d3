/*
 * Adapts one HTTP request, read from a native header buffer, to ASP.NET's HttpWorkerRequest
 * contract so HttpRuntime can run it, and writes the response back to the socket or TLS handle.
 * The constructor decodes the record, request line and header pairs from that buffer, splits the
 * URI into file path and path info, creates an AsyncWriter for output and, when Content-Length is
 * positive, a reader for the request body. RunRequest checks the path segments and then calls
 * HttpRuntime.ProcessRequest. Header calls collect lines in msHeaders until the first body write
 * or flush, when BuildHeaderBytes puts the status line in front and adds the connection headers.
 * CloseConnection closes the writer with the final keep-alive decision, and the writer's end
 * callback passes the request id and keep-alive flag back to the host.
 */
using System;
using System.Linq;
using System.Web.Hosting;
using System.Web;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Collections;
using System.Web.Configuration;
using System.Net.Sockets;

using Mono.Unix;
using Mono.Unix.Native;

using App.IoPolling;


namespace AspHost
{
    /// <summary>
    /// The base is built with empty paths; every path, address and header accessor below is
    /// overridden to return values decoded from the native buffer instead.
    /// </summary>
    sealed class AspxWorkerRequest : SimpleWorkerRequest
    {
        /// <summary>
        /// Host object that supplies paths, tick counts, the shared path cache, logging and cache
        /// storage, and that receives the end-of-request notice.
        /// </summary>
        readonly IHostResponse core;
        /// <summary>
        /// Not readonly because GetVirtualDir rewrites backslashes to slashes in place.
        /// </summary>
        string mMediaFilePath = "";  // file path
        readonly string mPathInfo = "";  // path info
        readonly string mVerb = "";  // verb, Exp: GET, POST, HEAD.
        readonly string mQueryString = "";  // query string
        readonly string mHttpVersion = "";  // HTTP/1.1 ... HTTP/x.x
        /// <summary>
        /// Starts from the record's flag and is cleared by error statuses, a "Connection: close"
        /// header, a response without a length, a keep-alive count below 1 or write failures; its
        /// final value goes to mOsWorker.Close.
        /// </summary>
        bool mReqKeepAlive = true;  // keep-alive

        #region app paths
        readonly string mAppPathTranslated = "";
        readonly string mAppPath = "";
        #endregion


        #region header response
        // header
        readonly StringBuilder msHeaders = new StringBuilder();
        #endregion


        #region request os & response realted
        /// <summary>
        /// Filled lazily by HeaderEncoding and then reused for request header decoding and response
        /// header bytes.
        /// </summary>
        Encoding mResponseHeaderEncoding;
        Encoding mResponseEncoding;
        EndOfSendNotification mEndOfSendCallback;
        Object mEndOfSendCallbackExtraData;
        /// <summary>
        /// Request headers decoded by ParseRequestLine. The header getters and GetServerVariable
        /// read from it, and each of them handles null.
        /// </summary>
        NameValueCollection mNameValueCollection;
        /// <summary>
        /// Once true, the header block is on the wire. SendKnownResponseHeader returns early, and
        /// SendUnknownResponseHeader still updates state but appends nothing.
        /// </summary>
        bool mSentHeaders;
        /// <summary>
        /// Result cached by GetUnknownRequestHeaders after it is first built.
        /// </summary>
        string[][] mUHeaders;

        /// <summary>
        /// Holds a leading and a trailing CRLF, so in BuildHeaderBytes it ends the Date line and
        /// adds a Server line.
        /// </summary>
        static readonly string SERVER_STRING = "";
        static readonly string SERVER_VERSION = "";
        /// <summary>
        /// True only when customErrors mode is Off; RunRequest then puts the error detail into its
        /// 400 page.
        /// </summary>
        static readonly bool mIsCusomErrors;
        #endregion


        #region response Header
        /// <summary>
        /// Set by a Content-Length header or a non-identity Transfer-Encoding. If it is still false
        /// when headers are built, keep-alive is turned off, so the client reads the body until the
        /// connection closes.
        /// </summary>
        bool mHContentLength = false;  // send content-length?
        const string S_Transfer_Encoding = "Transfer-Encoding";
        #endregion


        #region ip & port
        readonly string remoteAddr = "0.0.0.0";  // remote's IP address
        int remotePort = 1024;   // remote's port
        int localPort = 80;  // local port
        string localAddr = "0.0.0.0";  // local server's IP address
        #endregion


        #region close
        bool mIsClosed;
        /// <summary>
        /// Once true, neither SendUnknownResponseHeader nor AppendConnectionHeader adds another
        /// Connection line.
        /// </summary>
        bool addConnectionHeader = false;  // hsHeader connection?
        /// <summary>
        /// Cleared after a failed file send, on close or when the writer has stopped; FlushResponse
        /// then skips sending headers and file sends throw at once.
        /// </summary>
        bool IsOkReadWrite = true;
        #endregion

        // status
        int response_status = 200;
        string response_status_description = "OK";

        #region os handles
        /// <summary>
        /// Socket descriptor read from the record; used for readiness waits, sendfile, TCP_CORK and
        /// the writer.
        /// </summary>
        readonly int mOsHandle;  // socket.
        /// <summary>
        /// Zero means plain TCP; any positive value is used as the TLS session handle for writes
        /// and body reads.
        /// </summary>
        readonly long mSslHandle;  // TLS handle.
        /// <summary>
        /// A value below 1 forces "Connection: close" in AppendConnectionHeader.
        /// </summary>
        readonly int mKeepAliveCount;
        #endregion

        // body data
        readonly PathMapCache mPathCache;
        /// <summary>
        /// Native buffer owned by the host; the constructor reads all its data from it.
        /// </summary>
        readonly unsafe byte* mHeaderPtr;


        readonly AsyncWriter mOsWorker = null;
        /// <summary>
        /// Null when the request has no positive Content-Length; every body method checks for that.
        /// </summary>
        readonly AspRequestEntityReader mPreloadedReader = null;


        
        // last action.
        long mLastActionTime;  // last read action.
        /// <summary>
        /// Suffix added to bare text/html, text/plain and application/json content types, for
        /// example "; charset=utf-8".
        /// </summary>
        readonly string strCharSetText;

        /// <summary>
        /// Ticks from construction, or from the last body read, until the headers are first built.
        /// It is computed once, in BuildHeaderBytes.
        /// </summary>
        long mElapsedTime;
        int mRequestId;

        #region cache
        /// <summary>
        /// Cleared by any status other than 200; while true, PageCache-Time and Cache-control
        /// max-age set the cache expiry.
        /// </summary>
        bool mMayCache = true;
        /// <summary>
        /// Cache lifetime in seconds, always kept between 0 and 7200; 0 means nothing is stored.
        /// </summary>
        int mExpireSeconds;
        #endregion



        public unsafe AspxWorkerRequest(IHostResponse core, byte* header)
            : base(string.Empty, string.Empty, null)
        {
            // Start time for ElapsedTime; ReadEntityBody moves it forward on each body read.
            this.mLastActionTime = core.TickCount;
            this.mHeaderPtr = header;
            this.mAppPath = core.VirtualPath;
            this.mAppPathTranslated = core.PhysicalPath;

            this.core = core;

            uint local_ip = 0, remote_ip = 0;
            int requestId = 0;
            // Fills the request id, socket and TLS handles, IPv4 addresses, ports, keep-alive
            // count and keep-alive flag from the record at the start of the buffer.
            SharedMemoryBlock.ReadRecord(header, ref requestId, ref mOsHandle,
                ref mSslHandle, ref local_ip, ref remote_ip,
                ref localPort, ref remotePort, ref mKeepAliveCount, ref mReqKeepAlive);

            this.SetRequestId(requestId);

            localAddr = Platform.FormatIPv4(local_ip);
            remoteAddr = Platform.FormatIPv4(remote_ip);

            string path = "";
            // Must run before the Content-Length lookup below, because it also fills
            // mNameValueCollection from the buffer.
            this.ParseRequestLine(header, ref this.mVerb, ref path, ref this.mQueryString, ref this.mHttpVersion);


            // un-escape the path

            if (path.IndexOf('%') != -1)
                path = HttpUtility.UrlDecode(path.Replace("+", "%2B"), Encoding.UTF8);
            

            this.mPathCache = core.PathCache;



            try
            {
                // Needs the decoded path; the exception is wrapped with the inner exception's text
                // and stops construction.
                GetPathsFromUri(core, this.mVerb, path, out this.mMediaFilePath, out this.mPathInfo);
            }
            catch (Exception ex)
            {
                throw new Exception("AspxWorkerRequest::AspxWorkerRequest call 'GetPathsFromUri' Error:\n" + ex);
            }


            // OnWorkerEnd is the writer's completion callback and reports back to the host.
            this.mOsWorker = new AsyncWriter(requestId, mOsHandle, new IntPtr(mSslHandle), this.OnWorkerEnd);
            this.strCharSetText = "; charset=" + core.ResponseEncoding.WebName;

            // A missing, unparsable or negative Content-Length counts as 0, so no body reader is
            // created and ReadEntityBody returns 0.
            int content_length = 0;
            string true_content_length = GetUnknownRequestHeader("Content-Length");
            if (!string.IsNullOrEmpty(true_content_length))
                if (!int.TryParse(true_content_length, out content_length))
                    content_length = 0;

            if (content_length < 0)
                content_length = 0;

            if (content_length > 0)
            {
                // The body bytes already present in the native buffer are copied out before
                // ClearHeader is called on the header. The reader starts from those bytes and reads
                // the rest, up to content_length, from the socket or TLS handle.
                byte[] data = SharedMemoryBlock.ReadUnconsumed(header);
                SharedMemoryBlock.ClearHeader(header);
                this.mPreloadedReader = new AspRequestEntityReader(
                        mOsHandle, mSslHandle,
                        data, content_length);
            }
        }
       

        /// <summary>
        /// Any failure in the path check or in HttpRuntime.ProcessRequest produces a 400 page. This
        /// includes the 403 HttpException from CheckHiddenPath, whose message is kept and whose
        /// status is replaced.
        /// </summary>
        public void RunRequest()
        {
            string err_msg = string.Empty;
            bool e = false;
            try
            {
                // process.
                this.CheckPathSegments();
                HttpRuntime.ProcessRequest(this);
            }
            catch (HttpException ex1)
            {
                e = true;
                err_msg = ex1.GetHtmlErrorMessage();
            }
            catch (Exception ex2)
            {
                e = true;
                HttpException exx = new HttpException(400, "Bad request", ex2);
                err_msg = exx.GetHtmlErrorMessage();
            }
            // On success the response has already been written through the send and flush
            // overrides; only the error page is produced here.
            if (!e) return;
            if (string.IsNullOrEmpty(err_msg)) err_msg = string.Format(ErrorPages.RuntimeErrorPage, "Unknown error.");

            string html = "<html><body><h3>--- BAD REQUEST ---</h3>";
            if (mIsCusomErrors) html += "<hr /><pre style='font-size:12px'>" + err_msg + "</pre>";
            html += "</body></html>";

            // SendStatus(400) already clears keep-alive and adds "Connection: close", so the
            // Connection header on the next line is dropped by the addConnectionHeader guard.
            SendStatus(400, "Bad request");
            SendUnknownResponseHeader("Connection", "close");
            SendUnknownResponseHeader("Date", DateTime.Now.ToUniversalTime().ToString("r"));
            Encoding c = Encoding.UTF8;
            byte[] data = c.GetBytes(html);
            SendUnknownResponseHeader("Content-Type", "text/html; charset=" + c.WebName);
            SendUnknownResponseHeader("Content-Length", data.Length.ToString());
            mReqKeepAlive = false;
            // Headers are still unsent, so this first write sends the header block and the page
            // together; the final flush then closes the connection.
            SendResponseFromMemory(data, data.Length);
            FlushResponse(true);
        }

        public override void EndOfRequest()
        {
            // The runtime's end-of-send callback runs before any closing, with the extra data it
            // registered.
            if (mEndOfSendCallback != null)
                mEndOfSendCallback(this, mEndOfSendCallbackExtraData);
            try
            {
                // When no header was ever sent, a header-only response goes out with keep-alive
                // off, and the connection is closed.
                if (mOsWorker != null && !mSentHeaders)
                {
                    mReqKeepAlive = false;

                    FlushResponse(true);
                }
            }
            finally
            {
                // The body reader is closed even if the flush throws.
                if (this.mPreloadedReader != null)
                    mPreloadedReader.Close();
            }
        }

        public override void SetEndOfSendNotification(EndOfSendNotification callback, object extraData)
        {
            mEndOfSendCallback = callback;
            mEndOfSendCallbackExtraData = extraData;
        }

        public override string GetAppPath()
        {
            return this.mAppPath;
        }

        public override string GetAppPathTranslated()
        {
            return this.mAppPathTranslated;
        }

        /// <summary>
        /// The result is mAppPathTranslated joined with the part of the file path after the app
        /// path. For example, with app path "/app" and file path "/app/x.aspx", the result is
        /// mAppPathTranslated + "/" + "/x.aspx". A file path outside the app path maps to
        /// mAppPathTranslated itself.
        /// </summary>
        public override string GetFilePathTranslated()
        {
            string filePath = GetFilePath();
            if (filePath == mAppPath || string.IsNullOrEmpty(filePath))
                return this.mAppPathTranslated;

            if (filePath.StartsWith(this.mAppPath))
                filePath = filePath.Substring(this.mAppPath.Length);
            else
                return this.mAppPathTranslated;

            return this.mAppPathTranslated + (string.IsNullOrEmpty(filePath) ? "" : "/") + filePath;
        }

        public override string GetFilePath()
        {
            return this.mMediaFilePath;
        }

        public override string GetLocalAddress()
        {
            return this.localAddr;
        }

        public override int GetLocalPort()
        {
            return this.localPort;
        }

        public override string GetServerName()
        {
            // The Host header loses any port: "host:8080" gives "host". An empty Host, or one that
            // starts with ':', falls back to the local address.
            string loc = GetKnownRequestHeader(HttpWorkerRequest.HeaderHost);
            if (string.IsNullOrEmpty(loc))
                return this.GetLocalAddress();

            int indexOfColon = loc.IndexOf(':');
            if (indexOfColon > 0)
                loc = loc.Substring(0, indexOfColon);
            else if (indexOfColon == 0)
                loc = this.GetLocalAddress();
            return loc;
        }

        public override byte[] GetPreloadedEntityBody()
        {
            // Null when there is no body.
            if (this.mPreloadedReader != null)
                return mPreloadedReader.TakeBuffer();
            return null;
        }

        public override string GetQueryString()
        {
            return this.mQueryString;
        }

        public override byte[] GetQueryStringRawBytes()
        {
            if (string.IsNullOrEmpty(mQueryString)) return null;
            // Uses DefaultEncoding, code page 28591 unless mResponseEncoding was set, so
            // characters outside that code page do not survive the round trip.
            return this.DefaultEncoding().GetBytes(mQueryString);
        }

        public override string MapPath(string virtualPath)
        {
            // The shared cache comes first, and an empty or null entry counts as a miss. A path
            // that ResolveVirtualPath rejects throws, and nothing is cached for it.
            string r = this.mPathCache.GetEntry(virtualPath);
            if (!string.IsNullOrEmpty(r)) return r;
            r = this.ResolveVirtualPath(virtualPath);
            this.mPathCache.AddEntry(virtualPath, r);
            return r;
        }

        #region MapPath
        /// <summary>
        /// Absolute http and https URLs are returned unchanged. Otherwise "~/", "./", rooted and
        /// relative forms are all reduced to a path relative to the app path and combined with
        /// mAppPathTranslated. A result outside mAppPathTranslated throws an HttpException.
        /// </summary>
        public string ResolveVirtualPath(string virtualPath)
        {
            if (!string.IsNullOrEmpty(virtualPath))
			{
				// Absolute http and https URLs skip mapping and are compared without regard to
				// case.
				if (virtualPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
				   || virtualPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
				{
					return virtualPath;
				}
			}

            int aL = mAppPath.Length;
            // This throws if mAppPath is empty, because index aL - 1 would be -1.
            bool e = mAppPath[aL - 1] == '/';
            if (!string.IsNullOrEmpty(virtualPath))
                virtualPath = virtualPath.Replace("\\", "/").Replace("//", "/");
            else
                return this.mAppPathTranslated;

            // A path that names the app root, with or without a trailing slash, maps to the
            // physical root; with app path "/app", both "/app" and "/app/" do.
            if (virtualPath == mAppPath || (e && virtualPath + "/" == mAppPath
                || !e && virtualPath == mAppPath + "/"))  // compare
                return this.mAppPathTranslated;

            // A rooted path shorter than the app path cannot lie inside it, for example "/a" under
            // "/app", and throws ArgumentException.
            if (virtualPath[0] == '/' && virtualPath.Length < aL)
                throw new ArgumentException("path error.", "path");

            // "~/x.aspx" becomes "x.aspx", relative to the app root.
            if (virtualPath[0] == '~' && virtualPath.Length > 1 && virtualPath[1] == '/')
                virtualPath = virtualPath.Substring(2);
            else if (virtualPath[0] == '.' && virtualPath.Length > 1 && virtualPath[1] == '/')
            {
                // "./x" resolves against the current file's directory: with file "/app/sub/p.aspx"
                // it becomes "/app/sub/x", then "/sub/x", then "sub/x".
                virtualPath = virtualPath.Substring(1);
                virtualPath = GetVirtualDir() + virtualPath;
                virtualPath = virtualPath.Substring(mAppPath.Length);
                virtualPath = virtualPath.TrimStart(new char[] { '/' });
            }
            else if (virtualPath[0] == '/')
            {
                // A rooted path outside the app path becomes empty and so resolves to
                // mAppPathTranslated itself.
                if (virtualPath.StartsWith(mAppPath))
                {
                    virtualPath = virtualPath.Substring(mAppPath.Length);
                    virtualPath = virtualPath.TrimStart(new char[] { '/' });
                }
                else
                    virtualPath = "";
            }
            else
            {
                // A bare relative path also resolves against the current file's directory: "x"
                // with file "/app/sub/p.aspx" gives "/app/sub/x" and then "sub/x".
                virtualPath = GetVirtualDir() + "/" + virtualPath;
                virtualPath = virtualPath.Substring(mAppPath.Length);
                virtualPath = virtualPath.TrimStart(new char[] { '/' });
            }

            if (Path.DirectorySeparatorChar != '/')
                virtualPath = virtualPath.Replace('/', Path.DirectorySeparatorChar);
            // GetFullPath folds "..": with root "/srv/site", the part "a/../../etc" becomes
            // "/srv/etc", which the check below rejects.
            virtualPath = Path.GetFullPath(Path.Combine(mAppPathTranslated, virtualPath));

            // After Path.Combine and the folding of "..", the result must still start with the
            // root. This rejects a rooted relative part, because Path.Combine discards the root
            // for such a part, and a part that climbs out of the root.
            if (virtualPath.StartsWith(mAppPathTranslated)
                || virtualPath + Path.DirectorySeparatorChar == mAppPathTranslated)
                return virtualPath;

            throw new HttpException("MapPath: Target path error.");
        }
        #endregion


        #region Request line & hidden paths
        /// <summary>
        /// Request line "GET /a.aspx?x=1 HTTP/1.1" gives verb "GET", version "HTTP/1.1", path
        /// "/a.aspx" and query "x=1". The verb runs up to the first space, the version starts after
        /// the last space, and the target between them must be at least one character long.
        /// </summary>
        private unsafe void ParseRequestLine(byte* header, ref string verb, ref string path, ref string query, ref string version)
        {
            byte[] line = SharedMemoryBlock.ReadLengthPrefixed(header);
            if (line == null)
                throw new Exception("first line is null.");

            string text = Encoding.ASCII.GetString(line);
            string target = "";
            int first = text.IndexOf(' ');
            if (first < 0)
                throw new Exception("first line error.");

            verb = text.Substring(0, first);
            int last = text.LastIndexOf(' ');
            version = text.Substring(last + 1).Trim();
            if (last - first < 2)
                throw new Exception("first line error.");

            target = text.Substring(first + 1, last - first - 1);
            first = target.IndexOf('?');
            // The query is split off only when '?' comes after the first character; a target that
            // starts with '?' stays whole as the path.
            if (first > 0)
            {
                path = target.Substring(0, first);
                query = target.Substring(first + 1);
            }
            else
                path = target;

            path = path.Trim();
            if (!string.IsNullOrEmpty(query))
                query = query.Trim();

            // Header pairs follow the request line in the buffer. The encoding picked here is
            // cached by HeaderEncoding and reused when the response headers are built.
            mNameValueCollection = SharedMemoryBlock.ReadPairs(header, this.HeaderEncoding());

            // json posted to pages is handed over as plain text.
            if (verb == "POST")
            {
                string ct = mNameValueCollection["Content-Type"];
                if (!string.IsNullOrEmpty(ct) && ct.StartsWith("application/json"))
                {
                    // Only .aspx and .ashx targets are changed: "application/json; charset=utf-8"
                    // becomes "text/plain; charset=utf-8". The verb and type comparisons are
                    // case-sensitive.
                    if (path.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase)
                        || path.EndsWith(".ashx", StringComparison.OrdinalIgnoreCase))
                    {
                        ct = ct.Replace("application/json", "text/plain");
                        mNameValueCollection["Content-Type"] = ct;
                    }
                }
            }
        }

        /// <summary>
        /// Splits the URI path into the file path and the path info: the file path is the
        /// shortest leading part that names an existing file under the site, and the path info
        /// is the rest. When no leading part is a file, or an httpHandler takes the whole path,
        /// the file path is the whole path. "/Default.aspx/extra" gives "/Default.aspx" and
        /// "/extra".
        /// </summary>
        internal static void GetPathsFromUri(IHostResponse core, string verb, string path, out string filePath, out string pathInfo)
        {
            filePath = path;
            pathInfo = "";
            // A path claimed by an httpHandler is kept whole, with no file probing.
            if (string.IsNullOrEmpty(path) || core.IsHttpHandlersUrl(verb, path))
                return;

            string appPath = core.VirtualPath;
            // Each prefix that ends just before a '/' is tried, starting after the leading slash.
            // For "/app/a.aspx/x" the prefixes are "/app" and "/app/a.aspx". The full path itself
            // is never probed, because it is already the default.
            for (int i = path.IndexOf('/', 1); i > 0; i = path.IndexOf('/', i + 1))
            {
                string part = path.Substring(0, i);
                // A prefix outside the app path cannot map below the physical root and is skipped.
                if (!part.StartsWith(appPath, StringComparison.Ordinal))
                    continue;
                string physical = Path.Combine(core.PhysicalPath, part.Substring(appPath.Length).TrimStart('/'));
                if (File.Exists(physical))
                {
                    filePath = part;
                    pathInfo = path.Substring(i);
                    return;
                }
            }
        }

        private static void CheckHiddenPath(string physicalPath)
        {
            if (string.IsNullOrEmpty(physicalPath)) return;

            // Only entries that exist on disk are judged; a dot-prefixed name that does not exist
            // passes this check.
            if (File.Exists(physicalPath) || Directory.Exists(physicalPath))
            {
                string name = Path.GetFileName(physicalPath);
                if (string.IsNullOrEmpty(name)) return;
                if (name[0] == '.')
                    throw new HttpException(403, "Forbidden.");
            }
        }

        /// <summary>
        /// Walks the translated file path one segment at a time from the physical app root. A
        /// segment starting with '.' is checked on disk as the path built so far, and so
        /// "/.git/config" is rejected at ".git".
        /// </summary>
        private void CheckPathSegments()
        {
            string filePath = GetFilePathTranslated();
            if (string.IsNullOrEmpty(filePath)) return;

            char sep = Path.DirectorySeparatorChar;
            string appPath = GetAppPathTranslated();
            if (appPath == null) return;

            string[] segments = filePath.Substring(appPath.Length).Split(new char[] { sep });
            StringBuilder current = new StringBuilder(appPath);
            foreach (string segment in segments)
            {
                // Empty segments come from leading or doubled separators and are skipped.
                if (segment.Length == 0) continue;
                if (segment[0] != '.')
                {
                    current.Append(segment);
                    current.Append(sep);
                }
                else
                {
                    current.Append(segment);
                    CheckHiddenPath(current.ToString());
                }
            }
        }
        #endregion




        #region Methods-Header-Send

        public bool IsAvailable() { return true; }

        public long ElapsedTime()
        {
            return mElapsedTime;
        }

        private void SetElapsedTime(long value)
        {
            mElapsedTime = value;
        }

        public int RequestId()
        {
            return mRequestId;
        }

        private void SetRequestId(int value)
        {
            mRequestId = value;
        }

        public override void SendCalculatedContentLength(int contentLength)
        {
            SendUnknownResponseHeader("Content-Length", contentLength.ToString());
        }

        /// <summary>
        /// Headers sent after the header block are ignored. An index with no known name is logged
        /// and dropped; the others go through SendUnknownResponseHeader with its filtering.
        /// </summary>
        public override void SendKnownResponseHeader(int index, string value)
        {
            if (mSentHeaders) return;
            string headerName = GetKnownResponseHeaderName(index);
            if (string.IsNullOrEmpty(headerName))
            {
                core.WriteSysLog("DEBUG: ASP-REQUEST-WORKER-007 : index=" + index.ToString());
                return;
            }
            SendUnknownResponseHeader(headerName, value);
        }

        #region SendResponseFromFile
        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            // Opened read-only with the POSIX call; a descriptor below 1 is treated as failure,
            // and the descriptor is closed after the send whether or not it throws.
            int fd = Syscall.open(filename, OpenFlags.O_RDONLY);

            if (fd < 1)
                throw new IOException("Can't open file, path is '" + filename + "'.");

            try { this.SendResponseFromFile(new IntPtr(fd), offset, length); }
            finally
            { Syscall.close(fd); }
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            if (!IsOkReadWrite) throw new SocketException();

            try
            {
                // Corking lets the header bytes and the first file chunk share TCP segments; the
                // finally block uncorks on every exit.
                this.SetCork(true);
                SendHeaders();
                while (length > 0)
                {
                    // Waits up to 5000 ms for the socket to become writable; a timeout or error
                    // aborts the send.
                    int ret = UnixSocketApis.WaitWritable(mOsHandle, 5000);
                    if (ret <= 0)
                        throw new IOException("sendfile: wait write failure.");

                    // Plain sockets send straight from the file descriptor; TLS connections go
                    // through the session handle. Both advance offset by ref, so the next chunk
                    // continues where this one stopped.
                    if (this.mSslHandle == 0)
                        ret = UnixSocketApis.SendFileChunk(mOsHandle, (int)handle, ref offset, length);
                    else  // TLS connection.
                        ret = UnixSocketApis.SendFileChunkFromHandle(new IntPtr(mSslHandle), (int)handle, ref offset, length);

                    if (ret < 0)
                        throw new IOException("sendfile: write to socket failuer.");

                    // For example, 100000 bytes with a first chunk of 65536 leaves 34464 for the
                    // next loop.
                    length -= ret;
                }
            }
            catch
            {
                // After any failure IsOkReadWrite stays false, so later file sends throw a
                // SocketException at once and flushes do not send headers.
                IsOkReadWrite = false;
                throw;
            }
            finally
            {
                SetCork(false);
            }
        }
        #endregion
        #endregion


        #region GetServerVar
        public override unsafe string GetServerVariable(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;

            switch (name)
            {
                // CGI/1.1.
                case "GATEWAY_INTERFACE": return "CGI/1.1";

                // if HTTPS.
                case "HTTPS":
                    // A secure request falls out of the switch to the final return "on".
                    if (!IsSecure()) return "off";
                    break;

                // soft.
                case "SERVER_SOFTWARE": return SERVER_VERSION;

                default:
                    // Any other name is looked up as a request header of that exact name, so an
                    // unknown variable gives an empty string and not null.
                    if (mNameValueCollection == null) return string.Empty;
                    return mNameValueCollection[name] ?? string.Empty;
            }
            return "on";  // HTTPS
        }
        #endregion


       


        //
        public override void CloseConnection()
        {
            // Repeat calls do nothing, so the writer is closed only once.
            if (this.mIsClosed) { return; }
            this.mIsClosed = true;

            if (!mSentHeaders)
            {
                // A response with no headers yet still gets its status line when the writer can
                // write; a failure there only turns keep-alive off.
                if (IsOkReadWrite && !this.mOsWorker.Stopped)
                {
                    try { SendHeaders(); } catch { mReqKeepAlive = false; }
                }
                core.WriteSysLog("DEBUG: ASP-REQUEST-WORKER-003. ip=" + remoteAddr);
            }
            IsOkReadWrite = false;
            // A stopped writer cannot keep the connection, so keep-alive is forced off before
            // Close receives it.
            if (this.mOsWorker.Stopped) mReqKeepAlive = false;
            this.mOsWorker.Close(mReqKeepAlive);
        }

        public override void FlushResponse(bool finalFlush)
        {
            try
            {
                // Body bytes are written immediately by SendResponseFromMemory, so a non-final
                // flush only needs to make sure the headers have been sent.
                if (!mSentHeaders && IsOkReadWrite) SendHeaders();

                if (finalFlush) CloseConnection();
            }
            catch (Exception)
            {
                // Any failure turns keep-alive off and closes the connection before the exception
                // is rethrown to the runtime.
                core.WriteSysLog("DEBUG: ASP-REQUEST-WORKER-002");
                mReqKeepAlive = false;
                CloseConnection();
                throw;
            }
        }

        private void OnWorkerEnd(AsyncWriter e)
        {
            // Runs when the writer finishes and reports that writer's request id and keep-alive
            // result to the host.
            core.End(e.RequestId, e.KeepAlive);
        }

        private string GetVirtualDir()
        {
            mMediaFilePath = mMediaFilePath.Replace("\\", "/");
            int maxLen = mMediaFilePath.LastIndexOf('/');
            // "/app/sub/p.aspx" gives "/app/sub"; "/p.aspx" has its last slash at index 0 and
            // gives "".
            if (maxLen < 1) return "";
            return mMediaFilePath.Substring(0, maxLen);
        }

     

        #region request header.
        public override string GetHttpVerbName()
        {
            return this.mVerb;
        }

        public override string GetHttpVersion()
        {
            return this.mHttpVersion;

        }

        public override string GetKnownRequestHeader(int index)
        {
            if (mNameValueCollection == null || mNameValueCollection.Count < 1) return null;
            var name = HttpWorkerRequest.GetKnownRequestHeaderName(index);
            return mNameValueCollection[name];
        }

        public override string GetUnknownRequestHeader(string name)
        {
            if (mNameValueCollection == null || mNameValueCollection.Count < 1) return null;
            return mNameValueCollection[name];
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            // Built once and then returned from the cache; if every header has a known index, the
            // result stays null and is rebuilt on the next call.
            if (mUHeaders != null) return mUHeaders;

            if (mNameValueCollection == null || mNameValueCollection.Count < 1)
            {
                mUHeaders = new String[0][];
                return mUHeaders;
            }

            int headerCount = mNameValueCollection.Count;
            ArrayList hVals = new ArrayList();

            for (int j = 0; j < headerCount; j++)
            {
                string key = mNameValueCollection.GetKey(j);

				// Headers that have a known index are left out, because they are read through
				// GetKnownRequestHeader.
				if (GetKnownRequestHeaderIndex(key) == -1)
                {
                    string[] values = mNameValueCollection.GetValues(j);
                    if (values != null)
                    {
                        // Each value of a repeated header becomes its own pair: two Cookie-like
                        // values give two rows with the same key.
                        foreach (string value in values)
                            hVals.Add(new string[] { key, value });
                    }
                }
            }

            if (hVals.Count != 0)
            {
                mUHeaders = new string[hVals.Count][];
                for (int i = 0; i < hVals.Count; i++)
                    mUHeaders[i] = (string[])hVals[i];
            }
            return mUHeaders;
        }
        #endregion


        public override string GetPathInfo()
        {
            return this.mPathInfo;
        }

        public override string GetRawUrl()
        {
            // Built from the decoded path, not from the original request bytes: "/a.aspx" + "/x" +
            // "?q=1".
            string loc = mMediaFilePath;
            if (!string.IsNullOrEmpty(mPathInfo)) loc += mPathInfo;
            if (!string.IsNullOrEmpty(mQueryString)) return loc + "?" + mQueryString;
            else return loc;
        }

        public override string GetRemoteAddress()
        {
            return remoteAddr;
        }

        public override int GetRemotePort()
        {
            return remotePort;
        }

        public override string GetRemoteName()
        {
            return GetRemoteAddress();
        }

        public override string GetUriPath()
        {
            var loc = mMediaFilePath;
            if (!string.IsNullOrEmpty(mPathInfo)) loc += mPathInfo;
            return loc;
        }

        public override bool HeadersSent()
        {
            return mSentHeaders;
        }

        public override bool IsClientConnected()
        {
            var b = IsOkReadWrite && !this.mOsWorker.Stopped;
            // A faulted body reader also counts as a lost client.
            if (b && this.mPreloadedReader != null)
                b = !this.mPreloadedReader.IsFaulted();
            return b;
        }

        public override bool IsEntireEntityBodyIsPreloaded()
        {
            // Without a body reader there is nothing left to read, so the body counts as fully
            // preloaded.
            return this.mPreloadedReader == null ? true : this.mPreloadedReader.IsEndReached();
        }

        public override int ReadEntityBody(byte[] buffer, int size)
        {
            if (this.mPreloadedReader == null || size == 0) return 0;

            try
            {
                int readedSize = this.mPreloadedReader.Read(buffer, 0, size);
                // Moves the ElapsedTime start forward, so the time spent reading the body is not
                // counted.
                this.mLastActionTime = core.TickCount;
                return readedSize;
            }
            catch (Exception)
            {
                // When the read fails but the reader is not faulted, this flag is set, and no
                // Connection header is added afterwards.
                this.addConnectionHeader = !this.mPreloadedReader.IsFaulted();
                throw;
            }
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            this.response_status = statusCode;
            response_status_description = statusDescription;

            // 400, 5xx, 301 and 302 close the connection, while for example 404 keeps it open; the
            // added "Connection: close" then wins over any later Connection header.
            if (statusCode == 400 || statusCode >= 500 || statusCode == 302 || statusCode == 301)  // remove Keep-Alive
            {
                mReqKeepAlive = false;
                SendUnknownResponseHeader("Connection", "close");
            }
            // Only 200 responses may be cached, so later PageCache-Time and Cache-control headers
            // are passed through unchanged.
            if (statusCode != 200) this.mMayCache = false;
        }


        #region cache
        public void CacheResponseBody(byte[] data, int length)
        {
            if (!this.mMayCache || this.mExpireSeconds < 1 || length < 1 || data == null)
                return;
            if (core == null) return;

            // Only the first length bytes are stored; a longer buffer is copied down to that size.
            if (length < data.Length)
            {
                byte[] part = new byte[length];
                Buffer.BlockCopy(data, 0, part, 0, length);
                data = part;
            }
            // Stored under this request's id; headers and each body chunk arrive as separate
            // calls.
            core.AddCacheData(this.RequestId(), data, this.mExpireSeconds);
        }
        #endregion


        #region Send Header
        #region SendUnknownResponseHeader
        public override void SendUnknownResponseHeader(string name, string value)
        {
            #region ignore http headers
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value)) return;  // return
            // remove PageCache-Time
            if (string.Compare(name, "PageCache-Time", true) == 0 && this.mMayCache)
            {
                if (!int.TryParse(value, out this.mExpireSeconds))
                    this.mExpireSeconds = 0;
                if (this.mExpireSeconds < 0) this.mExpireSeconds = 0;
                if (this.mExpireSeconds > 7200) this.mExpireSeconds = 7200;

                return;  // remove header.
            }


            if (string.Compare(name, "Cache-control", true) == 0 && this.mMayCache)
            {
                // max-age=0, private, must-revalidate
                // no-cache, max-age=0, must-revalidate, no-store
                value = value.Trim();
                // Cache-control is split on ';', and the max-age value ends at the first ',', so
                // "max-age=60, private" yields max_age "60".
                string[] arr_s = value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                string max_age = "";
                if (arr_s != null && arr_s.Length > 0)
                {
                    foreach (string s in arr_s)
                    {
                        if (s.StartsWith("max-age", StringComparison.OrdinalIgnoreCase))
                        {
                            string[] arr_kv = s.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                            if (arr_kv == null || arr_kv.Length <= 1) break;
                            max_age = arr_kv[1].Split(',')[0].Trim();
                            break;
                        }
                    }
                }

                // A max-age value is used up and the header is dropped, so "max-age=0" disables
                // caching and sends no Cache-control; a value such as "no-cache" without max-age
                // is sent unchanged.
                if (!string.IsNullOrEmpty(max_age))
                {
                    if (!int.TryParse(max_age, out this.mExpireSeconds)) this.mExpireSeconds = 0;
                    if (this.mExpireSeconds < 0) this.mExpireSeconds = 0;
                    if (this.mExpireSeconds > 7200) this.mExpireSeconds = 7200;

                    return;  // remove header.
                }
            }

            // other os servers.
            if (name.StartsWith("X-AspNet", StringComparison.OrdinalIgnoreCase)) return;
            // fix use same header.
            if (string.Compare(name, "connection", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
            {
                // Only the first Connection header is kept, and a value of "close" in any case
                // turns keep-alive off.
                if (this.addConnectionHeader) return;
                this.addConnectionHeader = true;

                string tVal = value.ToLower();
                if (tVal == "close")
                    mReqKeepAlive = false;
            }
            else if (string.Compare(name, "Content-Length", true) == 0)
            {
                // A second Content-Length is dropped, so the client never sees two lengths.
                if (mHContentLength) return;  // no-more-one head.
                mHContentLength = true;  // no-more-one head
            }
            else if (string.Compare(name, S_Transfer_Encoding, true) == 0)
            {
                // Any encoding other than identity, such as chunked, counts as a length marker, so
                // keep-alive can stay on.
                if (value.ToLower() != "identity")
                {
                    mHContentLength = true;
                    core.WriteSysLog("DEBUG: ASP-REQUEST-WORKER-TRANSFER-CHUNKED.");
                }
            }
            else if (string.Compare(name, "Content-Type", true) == 0)
            {
                string ct = value.ToLower();
                // Only exact bare types get a charset: "text/html" becomes "text/html;
                // charset=utf-8", while "text/html; charset=x" is left as it is.
                if (ct == "text/html" || ct == "text/plain" || ct == "application/json") 
                    value += strCharSetText;
            }
            #endregion


          
            // After the header block is sent, the checks above still update the keep-alive and
            // cache state, but nothing is appended.
            if (!mSentHeaders)
            {
                try
                {
                    #region response http headers
                    msHeaders.Append(string.Format("{0}: {1}\r\n", new object[] { name, value }));
                    #endregion
                }
                catch { }
            }
        }
        #endregion

        /// <summary>
        /// A non-zero TLS handle is the only thing that marks the request as secure.
        /// </summary>
        public override bool IsSecure()
        {
            return (this.mSslHandle > 0);
        }
        #endregion

       
       
        #region 语法糖
        public struct ByteRange
        {
            public long Start;  // pos
            public int Length;  // length
        }

        static AspxWorkerRequest()
        {
            SERVER_STRING = "";
            SERVER_VERSION = "";

            if (SERVER_VERSION == "")
            {
                string opSystemDescription = Platform.OsDescription();

                // SERVER_VERSION is "name/version"; SERVER_STRING adds the OS description and the
                // line breaks that BuildHeaderBytes needs.
                SERVER_VERSION = string.Format("{0}/{1}", new object[] { ServerConstants.ServerName, ServerConstants.Version });

                SERVER_STRING = string.Format("\r\nServer: {0} {1}\r\n", new object[] { SERVER_VERSION, opSystemDescription });
            }
            // Any failure while reading the customErrors section leaves mIsCusomErrors false, so
            // error pages stay short.
            try
            {
                CustomErrorsSection c = WebConfigurationManager.GetSection("system.web/customErrors") as CustomErrorsSection;
                if (c == null) mIsCusomErrors = false;
                mIsCusomErrors = (c.Mode == CustomErrorsMode.Off);
            }
            catch { mIsCusomErrors = false; }
        }

        public override void SendResponseFromMemory(IntPtr data, int length)
        {
            // A null pointer, a non-positive length or a stopped writer throws; a stopped writer
            // also clears IsOkReadWrite, so later flushes skip sending headers.
            if (data == IntPtr.Zero || length < 1 || mOsWorker.Stopped)
            {
                if (mOsWorker.Stopped) IsOkReadWrite = false;
                core.WriteSysLog("DEBUG: ASP-REQUEST-WORKER-010. ERROR. data null:" + (data == IntPtr.Zero).ToString() + ", length:" + length);

                throw new Exception();
            }
            // The native bytes are copied into a managed array before they are handed to the
            // writer.
            byte[] bData = new byte[length];
            System.Runtime.InteropServices.Marshal.Copy(data, bData, 0, length);

            if (!mSentHeaders)
            {
                // The flag is set before building, so the header block is built and queued only
                // once, in the same Write call as the first body chunk.
                mSentHeaders = true;
                byte[] bHeader = BuildHeaderBytes();
                mOsWorker.Write(bHeader, 0, bHeader.Length, bData, 0, length);
                // Cached bytes follow the wire order: headers first, then each body chunk.
                if (this.mMayCache && this.mExpireSeconds > 0)
                {
                    CacheResponseBody(bHeader, bHeader.Length);
                    CacheResponseBody(bData, length);
                }
            }
            else
            {
                mOsWorker.Write(bData, 0, length);

                if (this.mMayCache && this.mExpireSeconds > 0)
                {
                    CacheResponseBody(bData, length);
                }
            }
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            // An empty array is ignored without an error, unlike the pointer overload; the array
            // stays pinned only for the duration of that call.
            if (data == null || data.Length < 1 || length < 1)
                return;

            unsafe
            {
                fixed (byte* p = data)
                {
                    SendResponseFromMemory(new IntPtr(p), length);
                }
            }
        }

        #region SendBuffer - SendHeaders
        private void SendHeaders()
        {
            // Both paths that send headers set mSentHeaders first, so BuildHeaderBytes, which
            // changes msHeaders, runs at most once.
            if (mSentHeaders) return;
            this.mSentHeaders = true;
            byte[] headBytes = BuildHeaderBytes();
            mOsWorker.Write(headBytes, 0, headBytes.Length);
            // CacheResponseBody checks mMayCache and the expiry itself, so nothing is stored when
            // caching is off.
            CacheResponseBody(headBytes, headBytes.Length);
        }
        #endregion

        private void AppendConnectionHeader()
        {
            if (addConnectionHeader) return;
            addConnectionHeader = true;

            // Keep-alive needs both the flag and at least one remaining keep-alive use; otherwise
            // "Connection: close" is written and the flag is cleared.
            if (!mReqKeepAlive || mKeepAliveCount < 1)
            {
                mReqKeepAlive = false;
                msHeaders.Append("Connection: close\r\n");
                return;
            }
            msHeaders.Append("Keep-Alive: timeout=30\r\n");
            msHeaders.Append("Connection: Keep-Alive\r\n");
        }

        private byte[] BuildHeaderBytes()
        {
            // The first build fixes ElapsedTime; a later nonzero value is never overwritten.
            if (ElapsedTime() == 0)
                SetElapsedTime(core.TickCount - mLastActionTime);

            StringBuilder statusLine = new StringBuilder();
            // The request's own HTTP version starts the status line, for example "HTTP/1.1 404 Not
            // Found".
            statusLine.Append(mHttpVersion);
            if (response_status == 200)
                statusLine.Append(" 200 ");
            else
            {
                statusLine.Append(' ');
                statusLine.Append(response_status.ToString(System.Globalization.CultureInfo.InvariantCulture));
                statusLine.Append(' ');
            }
            statusLine.Append(response_status_description);
            statusLine.Append("\r\nDate: ");
            statusLine.Append(DateTime.UtcNow.ToString("r", System.Globalization.CultureInfo.InvariantCulture));
            statusLine.Append(SERVER_STRING);
            statusLine.Append("X-Server-By: Quarino\r\n");
            // The status line, Date and Server lines go in front of the headers already collected,
            // so header calls made before SendStatus still come after the status line.
            msHeaders.Insert(0, statusLine.ToString());

            if (!addConnectionHeader)
            {
                // Without a length or a chunked encoding, the client can find the end of the body
                // only when the connection closes, so keep-alive is turned off.
                if (!mHContentLength) mReqKeepAlive = false;
                AppendConnectionHeader();
            }
            // The empty line ends the header block.
            msHeaders.Append("\r\n");
            return HeaderEncoding().GetBytes(msHeaders.ToString());
        }

        private unsafe void SetCork(bool isCork)
        {
            if (!Platform.IsLinux()) return;

            byte b = isCork ? (byte)1 : (byte)0;

            // Level 6 is IPPROTO_TCP and option 3 is TCP_CORK. This is applied only on platforms
            // where Platform.IsLinux() is true.
            UnixSocketApis.SetSockOpt(this.mOsHandle, 6, 3, &b, 1);  // IPPROTO_TCP, TCP_CORK
        }
        #endregion


        #region Encoding
        private Encoding DefaultEncoding()
        {
            // Code page 28591 is the fallback and is cached after its first use.
            return mResponseEncoding ?? (mResponseEncoding = Encoding.GetEncoding(28591));
        }

        private Encoding HeaderEncoding()
        {
            if (mResponseHeaderEncoding == null)
            {
                // Takes HeaderEncoding from the current HttpResponse when a context exists, or the
                // default otherwise; the first result is kept for the rest of the request.
                HttpContext ctx = HttpContext.Current;
                HttpResponse r = ctx == null ? null : ctx.Response;
                Encoding e = r == null ? null : r.HeaderEncoding;

                mResponseHeaderEncoding = e ?? DefaultEncoding();  // default encoding
            }
            return mResponseHeaderEncoding;
        }
        #endregion


        
        
    }
}
