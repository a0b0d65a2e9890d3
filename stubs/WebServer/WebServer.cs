// Stand-in for the web server that loads this back end into Mono. It does that server's part and
// no more: it creates the one broker of the process, loads a site through Aspx.CreateAspxEngine,
// accepts HTTP connections on 127.0.0.1, fills one request block per request and calls the
// engine's native entry point, and serves the broker's calls back (Close, X_SendFile,
// AddCacheData, logs).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using zaltaDor;
using zenneLio;

namespace WebServer
{
    /// <summary>
    /// Shared static state ties each request together: ReadRequest stores the unmanaged block under
    /// a fresh id in the requests map and calls the entry point that Load took, and the Helper
    /// looks the id up later to free the block. Close either queues the next ReadRequest on the
    /// same connection or closes the socket. OnHostUnloaded finds the server by HostKey, clears its
    /// entry point so later requests fail to dispatch and are closed, closes each returned block by
    /// the id read at offset 512, and sets the event that Unload waits on. Load must therefore run
    /// before requests arrive. Unload returns only after that event, or 30 seconds, and after the
    /// "Domain unloader" thread has been seen to end.
    /// </summary>
    public sealed class Server
    {
        private const int BlockSize = 2048 + 16384;
        private const int KeepAliveRequests = 100;

        private sealed class Connection
        {
            public Socket Socket;
            public int Served;
        }

        private sealed class Request
        {
            public Server Server;
            public Connection Connection;
            public IntPtr Block;
        }

        // One broker per process, as the loading server has: the internal calls it registers are
        // the process's own. Request ids are counted across all the sites it serves.
        private static readonly Helper helper = new Helper();
        private static readonly AspxRequestBroker broker = new AspxRequestBroker(helper.OnHostUnloaded, helper.OnSysLog, helper);
        private static readonly ConcurrentDictionary<int, Request> requests = new ConcurrentDictionary<int, Request>();
        private static readonly List<Server> servers = new List<Server>();
        private static int lastRequestId;

        private readonly ManualResetEvent unloaded = new ManualResetEvent(false);
        private readonly TextWriter log;
        private Socket listener;
        private IntPtr process;
        private int hostKey;

        public IAspxEngine Engine { get; private set; }
        public IAspxRequestBroker Broker { get { return broker; } }
        public string SiteName { get; private set; }
        public int Port { get; private set; }

        public Server(TextWriter log)
        {
            this.log = log;
            lock (servers)
                servers.Add(this);
        }

        /// <summary>
        /// Loads the site, prints the engine's values and takes its native entry point.
        /// </summary>
        public void Load(string siteDir, string vPath, string owin)
        {
            SiteName = string.IsNullOrEmpty(siteDir) ? "" : Path.GetFileName(Path.GetFullPath(siteDir).TrimEnd('/'));
            IAspxEngine engine = Aspx.CreateAspxEngine(SiteName, vPath, string.IsNullOrEmpty(siteDir) ? siteDir : Path.GetFullPath(siteDir), broker);
            Print("MaxRequestLength: " + engine.MaxRequestLength);
            Print("AspxExtFromWebconfig: " + (engine.AspxExtFromWebconfig == null ? "(none)" : string.Join(",", engine.AspxExtFromWebconfig.ToArray())));
            Print("HostKey: " + engine.HostKey);
            if (!string.IsNullOrEmpty(owin))
                engine.OwinInit(owin);
            unloaded.Reset();
            hostKey = engine.HostKey;
            process = engine.GetAspProcessFunction();
            Engine = engine;
        }

        /// <summary>
        /// Unloads the site. Requests still go to the engine until its HostUnloaded call comes.
        /// </summary>
        public void Unload()
        {
            IAspxEngine engine = Engine;
            if (engine == null)
                return;
            engine.UnloadAspxHost();
            unloaded.WaitOne(30000);
            // HostUnloaded comes while the domain is still going down: the runtime then frees it
            // on its "Domain unloader" thread, and the process must not end before that is done.
            bool seen = false;
            for (int i = 0; i < 30000; i++)
            {
                bool running = UnloaderRunning();
                if (seen && !running)
                    break;
                seen |= running;
                Thread.Sleep(1);
            }
            Engine = null;
        }

        private static bool UnloaderRunning()
        {
            foreach (string task in Directory.GetDirectories("/proc/self/task"))
            {
                try
                {
                    if (File.ReadAllText(task + "/comm").Trim() == "Domain unloader")
                        return true;
                }
                catch (IOException)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Listens on 127.0.0.1 at port (0 picks a free one) and accepts in the background.
        /// </summary>
        public void Listen(int port)
        {
            listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(IPAddress.Loopback, port));
            listener.Listen(128);
            Port = ((IPEndPoint)listener.LocalEndPoint).Port;
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = listener.Accept();
                }
                catch (Exception)
                {
                    return;
                }
                socket.Blocking = false;
                Connection connection = new Connection { Socket = socket };
                ThreadPool.QueueUserWorkItem(_ => ReadRequest(connection));
            }
        }

        /// <summary>
        /// Reads the request head and whatever body bytes came with it into a new block, then
        /// hands the block to the engine as a native server does.
        /// </summary>
        private unsafe void ReadRequest(Connection connection)
        {
            Socket socket = connection.Socket;
            byte[] data = new byte[BlockSize - 2048];
            int used = 0, headEnd = -1;
            try
            {
                while (headEnd < 0 && used < data.Length)
                {
                    if (!socket.Poll(30 * 1000 * 1000, SelectMode.SelectRead))
                        throw new IOException("timeout");
                    int read = socket.Receive(data, used, data.Length - used, SocketFlags.None);
                    if (read < 1)
                        throw new IOException("closed");
                    used += read;
                    headEnd = IndexOf(data, used, "\r\n\r\n");
                }
            }
            catch (Exception)
            {
                CloseSocket(socket);
                return;
            }
            if (headEnd < 0)
            {
                CloseSocket(socket);
                return;
            }
            int lineEnd = IndexOf(data, used, "\r\n");
            string head = Encoding.ASCII.GetString(data, 0, headEnd + 4);
            bool keepAlive = head.IndexOf("\r\nConnection: close", StringComparison.OrdinalIgnoreCase) < 0;
            connection.Served++;

            IntPtr block = Marshal.AllocHGlobal(BlockSize);
            byte* p = (byte*)block;
            for (int i = 0; i < BlockSize; i++)
                p[i] = 0;
            *(short*)(p + 0) = (short)used;
            *(short*)(p + 2) = (short)(lineEnd + 2);
            *(short*)(p + 4) = (short)(headEnd + 4 - (lineEnd + 2));
            IPEndPoint local = (IPEndPoint)socket.LocalEndPoint, remote = (IPEndPoint)socket.RemoteEndPoint;
            int requestId = Interlocked.Increment(ref lastRequestId);
            byte* record = p + 512;
            *(int*)(record + 0) = requestId;
            *(int*)(record + 4) = socket.Handle.ToInt32();
            *(long*)(record + 8) = 0;
            *(uint*)(record + 16) = BitConverter.ToUInt32(local.Address.GetAddressBytes(), 0);
            *(uint*)(record + 20) = BitConverter.ToUInt32(remote.Address.GetAddressBytes(), 0);
            *(int*)(record + 24) = local.Port;
            *(int*)(record + 28) = remote.Port;
            *(int*)(record + 32) = KeepAliveRequests - connection.Served;
            *(int*)(record + 36) = keepAlive ? 1 : 0;
            *(short*)(p + 640) = (short)lineEnd;
            Marshal.Copy(data, 0, (IntPtr)(p + 642), lineEnd);
            Marshal.Copy(data, 0, (IntPtr)(p + 2048), used);

            requests[requestId] = new Request { Server = this, Connection = connection, Block = block };
            Print("request " + requestId + ": " + Encoding.ASCII.GetString(data, 0, lineEnd));
            IntPtr entry = process;
            try
            {
                if (entry == IntPtr.Zero)
                    throw new InvalidOperationException("no site is loaded");
                ((delegate* unmanaged[Cdecl]<long, void>)entry)((long)block);
            }
            catch (Exception ex)
            {
                Print("request " + requestId + " not dispatched: " + ex.Message);
                helper.Close(requestId, false);
            }
        }

        private static int IndexOf(byte[] data, int count, string text)
        {
            for (int i = 0; i + text.Length <= count; i++)
            {
                int j = 0;
                while (j < text.Length && data[i + j] == text[j])
                    j++;
                if (j == text.Length)
                    return i;
            }
            return -1;
        }

        private static void CloseSocket(Socket socket)
        {
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            socket.Close();
        }

        private static void SendAll(Socket socket, byte[] data, int offset, int count)
        {
            while (count > 0)
            {
                socket.Poll(30 * 1000 * 1000, SelectMode.SelectWrite);
                SocketError error;
                int sent = socket.Send(data, offset, count, SocketFlags.None, out error);
                if (sent > 0)
                {
                    offset += sent;
                    count -= sent;
                }
                else if (error != SocketError.WouldBlock)
                    throw new SocketException((int)error);
            }
        }

        private void Print(string line)
        {
            lock (log)
                log.WriteLine(line);
        }

        /// <summary>
        /// The server's IAspxHelper and the broker's two callbacks.
        /// </summary>
        private sealed class Helper : IAspxHelper
        {
            /// <summary>
            /// Frees the block, then reads the next request on the connection or closes it.
            /// </summary>
            public void Close(int reqId, bool isKeepAlive)
            {
                Request request;
                if (!requests.TryRemove(reqId, out request))
                    return;
                request.Server.Print("Close: request " + reqId + ", keep-alive " + isKeepAlive);
                Marshal.FreeHGlobal(request.Block);
                if (isKeepAlive)
                    ThreadPool.QueueUserWorkItem(_ => request.Server.ReadRequest(request.Connection));
                else
                    CloseSocket(request.Connection.Socket);
            }

            public void WriteSiteLog(int reqId, string log)
            {
                Print(reqId, "WriteSiteLog: request " + reqId + ": " + log);
            }

            public void X_SendFile(int reqId, string path, int offset, int size, byte[] httpHandle, bool initKeep)
            {
                Request request;
                if (!requests.TryGetValue(reqId, out request))
                    return;
                bool keep = initKeep;
                try
                {
                    SendAll(request.Connection.Socket, httpHandle, 0, httpHandle.Length);
                    byte[] slice = new byte[size];
                    using (FileStream file = File.OpenRead(path))
                    {
                        file.Position = offset;
                        int read = 0, n;
                        while (read < size && (n = file.Read(slice, read, size - read)) > 0)
                            read += n;
                        SendAll(request.Connection.Socket, slice, 0, read);
                    }
                }
                catch (Exception)
                {
                    keep = false;
                }
                Close(reqId, keep);
            }

            public void AddCacheData(int reqId, int cacheTime, byte[] sBytes)
            {
                Print(reqId, "AddCacheData: request " + reqId + ", " + cacheTime + " s, " + sBytes.Length + " bytes");
            }

            /// <summary>
            /// The broker's HostUnloaded callback: the connections whose blocks come back are closed.
            /// </summary>
            public void OnHostUnloaded(string siteName, int hostKey, List<IntPtr> freeWorks)
            {
                Server server;
                lock (servers)
                    server = servers.Find(s => s.hostKey == hostKey);
                server.Print("HostUnloaded: " + siteName + ", HostKey " + hostKey + ", " + (freeWorks == null ? 0 : freeWorks.Count) + " queued");
                server.process = IntPtr.Zero;
                if (freeWorks != null)
                {
                    foreach (IntPtr block in freeWorks)
                        Close(Marshal.ReadInt32(block, 512), false);
                }
                server.unloaded.Set();
            }

            /// <summary>
            /// The process's syslog: every loaded site's output gets the line.
            /// </summary>
            public void OnSysLog(string msg)
            {
                lock (servers)
                    servers.ForEach(s => s.Print("syslog: " + msg));
            }

            private static void Print(int reqId, string line)
            {
                Request request;
                if (requests.TryGetValue(reqId, out request))
                    request.Server.Print(line);
            }
        }
    }
}
