/*
 * Runs an OWIN application for the requests that ASP.NET does not claim. The constructor finds the
 * class, creates an instance and binds the first public method that fits AppHandler.
 * InvokeRequestAsync parses the request line, the record and the headers out of the shared block.
 * It then reads the whole body from the socket, builds the environment dictionary and starts the
 * app. A continuation on the app's task writes the buffered response, or a 500 page, through Send
 * and then reports the request through RequestCompleted.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace AspHost
{
    /// <summary>
    /// Hands a site's requests to an OWIN application: a class whose public method fits
    /// AppHandler. Requests for the extensions that ASP.NET maps are left to ASP.NET.
    /// </summary>
    internal sealed class OwinAdapter
    {
        /// <summary>
        /// Receives the request id and whether the connection may stay open after the response.
        /// </summary>
        public delegate void OwinRequestCallback(int requestId, bool keepAlive);

        /// <summary>
        /// Called once for every request the adapter takes, after its response is written.
        /// </summary>
        public OwinRequestCallback RequestCompleted;

        /// <summary>
        /// The app method bound to the created instance; it is called once per request.
        /// </summary>
        private readonly AppHandler app;
        /// <summary>
        /// Prefix that is cut from request paths; empty for a site at the root.
        /// </summary>
        private readonly string pathBase;

        /// <summary>
        /// Loads fullClassName from the dll named by appbinPath in the site's bin folder, or from
        /// the loaded assemblies when no dll is named, creates it and binds its AppHandler method.
        /// </summary>
        public OwinAdapter(string fullClassName, string appbinPath, string virtualPath)
        {
            // The root maps to "" so that the RequestPath keeps its leading slash, for example "/"
            // plus "/x" gives "/x".
            pathBase = virtualPath == "/" ? "" : virtualPath;
            Type type = null;
            if (string.IsNullOrEmpty(appbinPath))
            {
                // The first loaded assembly that defines the type wins.
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = assembly.GetType(fullClassName);
                    if (type != null)
                        break;
                }
            }
            else
            {
                // appbinPath is taken relative to the domain's private bin path.
                string bin = AppDomain.CurrentDomain.SetupInformation.PrivateBinPath;
                type = AssemblyResolver.LoadAssemblyFromFile(Path.Combine(bin, appbinPath)).GetType(fullClassName);
            }
            if (type == null)
                throw new TypeLoadException("OWIN class '" + fullClassName + "' not found.");

            // The class needs a public parameterless constructor, or this call throws.
            object instance = Activator.CreateInstance(type);
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                // With throwOnBindFailure false, a method whose signature does not fit gives null
                // and the loop moves on. GetMethods has no set order, so if several methods fit,
                // any of them may be bound.
                app = (AppHandler)Delegate.CreateDelegate(typeof(AppHandler), instance, method, false);
                if (app != null)
                    return;
            }
            // Reached only when no public instance method fits the delegate.
            throw new MissingMethodException(fullClassName, "Task Invoke(IDictionary<string, object>)");
        }

        /// <summary>
        /// Returns false, leaving the request to ASP.NET, when its extension is one that ASP.NET
        /// maps. Otherwise reads the request from the block and its body from the socket, runs the
        /// app and returns true; the response is written and RequestCompleted called when the
        /// app's task ends.
        /// </summary>
        public unsafe bool InvokeRequestAsync(byte* block)
        {
            // A missing field becomes an empty string, which splits into one part and is left to
            // ASP.NET.
            string line = Encoding.ASCII.GetString(SharedMemoryBlock.ReadLengthPrefixed(block) ?? new byte[0]);
            string[] parts = line.Split(' ');
            // Anything other than "METHOD TARGET PROTOCOL" is not handled here.
            if (parts.Length < 3)
                return false;
            string method = parts[0], target = parts[1], protocol = parts[2];
            string path = target, query = "";
            int mark = target.IndexOf('?');
            if (mark >= 0)
            {
                path = target.Substring(0, mark);
                query = target.Substring(mark + 1);
            }
            if (path.IndexOf('%') != -1)
                path = HttpUtility.UrlDecode(path.Replace("+", "%2B"), Encoding.UTF8);
            // "/x/page.aspx" gives "aspx", which is in the set, so the request goes to ASP.NET. A
            // path with no extension gives "", which is not in the set.
            if (Platform.BuiltInSuffixes.Contains(Path.GetExtension(path).TrimStart('.')))
                return false;

            int requestId = 0, socket = 0, localPort = 0, remotePort = 0, keepAliveCount = 0;
            long secure = 0;
            uint localIp = 0, remoteIp = 0;
            bool keepAlive = false;
            SharedMemoryBlock.ReadRecord(block, ref requestId, ref socket, ref secure, ref localIp, ref remoteIp,
                ref localPort, ref remotePort, ref keepAliveCount, ref keepAlive);
            // Keep-alive is kept only when the record asks for it and its count is above zero.
            keepAlive = keepAlive && keepAliveCount > 0;
            NameValueCollection headers = SharedMemoryBlock.ReadPairs(block, Encoding.UTF8) ?? new NameValueCollection();
            SocketStream stream = new SocketStream(socket, secure, SharedMemoryBlock.ReadUnconsumed(block));
            // Every value the adapter needs from the block has been read above; nothing after this
            // line reads the block.
            SharedMemoryBlock.ClearHeader(block);

            MemoryStream body = new MemoryStream();
            string length = headers["Content-Length"];
            string coding = headers["Transfer-Encoding"];
            byte[] buffer = new byte[16384];
            // Chunked coding is checked first, so it wins when Content-Length is also present.
            if (coding != null && coding.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                ChunkFormatter.ChunkDecoder decoder = new ChunkFormatter.ChunkDecoder();
                while (!decoder.IsCompleted())
                {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read < 1)
                        throw new IOException("OWIN: the chunked request body ended early.");
                    byte[] data = decoder.Decode(buffer, 0, read);
                    if (decoder.IsErrored())
                        throw new InvalidDataException("OWIN: bad chunked request body.");
                    // Decode can return null for a read that held only size lines or CRLFs.
                    if (data != null)
                        body.Write(data, 0, data.Length);
                }
            }
            else if (length != null)
            {
                // A value that is not a number makes long.Parse throw, and the exception leaves
                // this method.
                long total = long.Parse(length);
                while (body.Length < total)
                {
                    // Each read is capped at the bytes still owed, so nothing past the body is
                    // taken. For a total of 20000, the first read asks for 16384 bytes and the
                    // next for 3616.
                    int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, total - body.Length));
                    if (read < 1)
                        throw new IOException("OWIN: the request body ended early.");
                    body.Write(buffer, 0, read);
                }
            }
            else if (method == "POST" || method == "PUT")
            {
                // A POST or PUT with neither header gets 411 and the connection is closed. Other
                // methods go on with an empty body.
                Send(stream, 411, "Length Required", null, Encoding.ASCII.GetBytes(ErrorPages.LengthRequiredPage), false);
                RequestCompleted(requestId, false);
                // True because the adapter has answered, even though the app never ran.
                return true;
            }
            // The body was written from position 0 onward, so it is rewound for the app to read
            // from the start.
            body.Position = 0;

            Dictionary<string, string[]> requestHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in headers)
                requestHeaders[name] = headers.GetValues(name);
            Dictionary<string, string[]> responseHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            MemoryStream responseBody = new MemoryStream();
            Dictionary<string, object> env = new Dictionary<string, object>(StringComparer.Ordinal);
            env["owin.RequestMethod"] = method;
            env["owin.RequestScheme"] = secure > 0 ? "https" : "http";
            env["owin.RequestPathBase"] = pathBase;
            // With path base "/app", the path "/app/x" becomes "/x"; the match ignores case.
            env["owin.RequestPath"] = path.StartsWith(pathBase, StringComparison.OrdinalIgnoreCase) ? path.Substring(pathBase.Length) : path;
            env["owin.RequestQueryString"] = query;
            env["owin.RequestProtocol"] = protocol;
            env["owin.RequestHeaders"] = requestHeaders;
            env["owin.RequestBody"] = body;
            // Defaults that the app may overwrite; the continuation reads them back after the task
            // ends.
            env["owin.ResponseStatusCode"] = 200;
            env["owin.ResponseReasonPhrase"] = null;
            env["owin.ResponseHeaders"] = responseHeaders;
            env["owin.ResponseBody"] = responseBody;
            env["owin.CallCancelled"] = CancellationToken.None;
            env["owin.Version"] = "1.0";
            env["server.RemoteIpAddress"] = Platform.FormatIPv4(remoteIp);
            env["server.RemotePort"] = remotePort.ToString();
            env["server.LocalIpAddress"] = Platform.FormatIPv4(localIp);
            env["server.LocalPort"] = localPort.ToString();

            Task task;
            try
            {
                task = app(env);
            }
            catch (Exception ex)
            {
                TaskCompletionSource<object> failed = new TaskCompletionSource<object>();
                failed.SetException(ex);
                // A synchronous throw becomes a faulted task, so the same continuation writes the
                // 500 page.
                task = failed.Task;
            }
            // ContinueWith with no options runs on success, fault and cancellation alike.
            task.ContinueWith(done =>
            {
                bool keep = keepAlive;
                try
                {
                    if (done.IsFaulted || done.IsCanceled)
                    {
                        // A failed request always closes the connection.
                        keep = false;
                        // A cancelled task has no Exception, so a fixed message is used; otherwise
                        // the innermost exception is shown, HTML-encoded on the next line.
                        string error = done.Exception == null ? "The request was cancelled." : done.Exception.GetBaseException().ToString();
                        byte[] page = Encoding.UTF8.GetBytes(string.Format(ErrorPages.RuntimeErrorPage, HttpUtility.HtmlEncode(error)));
                        Send(stream, 500, "Internal Server Error", null, page, false);
                    }
                    else
                    {
                        // The cast needs the app to have stored an int; if it did not, the
                        // exception is caught below and the connection is closed.
                        int status = (int)env["owin.ResponseStatusCode"];
                        // When the app leaves the reason null, the standard phrase for the status
                        // is used, for example 202 gives "Accepted".
                        string reason = env["owin.ResponseReasonPhrase"] as string ?? HttpWorkerRequest.GetStatusDescription(status);
                        Send(stream, status, reason, responseHeaders, responseBody.ToArray(), keep);
                    }
                }
                catch
                {
                    // A write that fails drops keep-alive, and RequestCompleted is still called
                    // below.
                    keep = false;
                }
                // Reached on every path, so each request that got this far is reported exactly
                // once.
                RequestCompleted(requestId, keep);
            });
            // Returns before the app finishes; the response comes from the continuation.
            return true;
        }

        /// <summary>
        /// Writes the status line, the headers and the body in one write.
        /// </summary>
        private static void Send(SocketStream stream, int status, string reason, Dictionary<string, string[]> headers, byte[] body, bool keepAlive)
        {
            StringBuilder head = new StringBuilder();
            head.Append(ServerConstants.HttpVersion).Append(' ').Append(status).Append(' ').Append(reason).Append("\r\n");
            head.Append("Server: ").Append(ServerConstants.ServerName).Append('/').Append(ServerConstants.Version).Append("\r\n");
            // Null headers come only from the error pages, which are HTML.
            if (headers == null)
                head.Append("Content-Type: text/html\r\n");
            else
            {
                foreach (KeyValuePair<string, string[]> header in headers)
                {
                    // The app's own Content-Length and Connection are dropped because both are
                    // written below from the body and the keepAlive flag.
                    if (string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(header.Key, "Connection", StringComparison.OrdinalIgnoreCase))
                        continue;
                    foreach (string value in header.Value)
                        head.Append(header.Key).Append(": ").Append(value).Append("\r\n");
                }
            }
            head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            head.Append(keepAlive ? "Connection: keep-alive\r\n\r\n" : "Connection: close\r\n\r\n");

            // Head and body are copied into one array so that one Write sends them together.
            byte[] start = Encoding.UTF8.GetBytes(head.ToString());
            byte[] data = new byte[start.Length + body.Length];
            Buffer.BlockCopy(start, 0, data, 0, start.Length);
            Buffer.BlockCopy(body, 0, data, start.Length, body.Length);
            stream.Write(data, 0, data.Length);
        }
    }
}
