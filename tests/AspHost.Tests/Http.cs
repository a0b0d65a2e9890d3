/*
 * A blocking HTTP/1.1 test client on one TCP connection. Send writes a request and Read parses one
 * response, so several requests can share a connection. Read reads the head byte by byte, then
 * exactly Content-Length body bytes, or up to the close when that header is absent. It can pause
 * to act as a slow reader.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AspHost.Tests
{
    /// <summary>
    /// A plain HTTP/1.1 client over one connection, so that keep-alive and slow reads can be seen.
    /// </summary>
    internal sealed class Http : IDisposable
    {
        public sealed class Response
        {
            public int Status;
            public string Head;
            public byte[] Body;
            public string Text { get { return Encoding.UTF8.GetString(Body); } }
            /// <summary>
            /// Returns the first head line whose name matches without case, trimmed; null when
            /// there is none.
            /// </summary>
            public string Header(string name)
            {
                foreach (string line in Head.Split(new[] { "\r\n" }, StringSplitOptions.None))
                    if (line.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                        return line.Substring(name.Length + 1).Trim();
                return null;
            }
        }

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly int port;

        public Http(int port, int receiveBuffer = 0)
        {
            this.port = port;
            client = new TcpClient();
            // Set before Connect so that the size applies to this connection.
            if (receiveBuffer > 0)
                client.ReceiveBufferSize = receiveBuffer;
            client.Connect("127.0.0.1", port);
            stream = client.GetStream();
            // A server that never answers makes reads throw after 60 seconds instead of hanging
            // the test.
            stream.ReadTimeout = 60000;
        }

        /// <summary>
        /// Opens a connection, reads one response and closes the connection.
        /// </summary>
        public static Response Get(int port, string path)
        {
            using (Http http = new Http(port))
                return http.Send("GET", path, null, null);
        }

        public Response Send(string method, string path, string headers, byte[] body, int pauseEvery = 0)
        {
            // Each line in headers must end in "\r\n", because the blank line that ends the head
            // is appended right after it.
            string head = method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\n" + (headers ?? "") + "\r\n";
            byte[] start = Encoding.ASCII.GetBytes(head);
            stream.Write(start, 0, start.Length);
            if (body != null)
                stream.Write(body, 0, body.Length);
            return Read(pauseEvery);
        }

        /// <summary>
        /// Sends raw text as it is, for requests that Send cannot build.
        /// </summary>
        public void Write(string raw)
        {
            byte[] data = Encoding.ASCII.GetBytes(raw);
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Reads one response; with pauseEvery the client pauses after each that many body bytes,
        /// as a slow client does.
        /// </summary>
        public Response Read(int pauseEvery = 0)
        {
            MemoryStream head = new MemoryStream();
            while (!EndsWithBlankLine(head))
            {
                // One byte at a time, so that no body byte is read before the head is complete.
                int b = stream.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException("no response head");
                head.WriteByte((byte)b);
            }
            Response response = new Response { Head = Encoding.ASCII.GetString(head.ToArray()) };
            // The second space-separated token of the status line: "HTTP/1.1 202 Accepted" gives
            // 202.
            response.Status = int.Parse(response.Head.Split(' ')[1]);
            string length = response.Header("Content-Length");
            MemoryStream body = new MemoryStream();
            byte[] buffer = new byte[65536];
            int sincePause = 0;
            // With no Content-Length, the body is read until the server closes the connection.
            long total = length == null ? long.MaxValue : long.Parse(length);
            while (body.Length < total)
            {
                // The cap leaves the bytes of a following response in the stream for the next
                // Read.
                int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, total - body.Length));
                if (read < 1)
                    break;
                body.Write(buffer, 0, read);
                sincePause += read;
                if (pauseEvery > 0 && sincePause >= pauseEvery)
                {
                    // After each pauseEvery body bytes the client waits 20 ms, so the server sees
                    // a slow reader.
                    Thread.Sleep(20);
                    sincePause = 0;
                }
            }
            response.Body = body.ToArray();
            return response;
        }

        private static bool EndsWithBlankLine(MemoryStream head)
        {
            // GetBuffer avoids a copy; only the first Length bytes are valid, so the check counts
            // back from n.
            byte[] b = head.GetBuffer();
            long n = head.Length;
            return n >= 4 && b[n - 4] == '\r' && b[n - 3] == '\n' && b[n - 2] == '\r' && b[n - 1] == '\n';
        }

        public void Dispose()
        {
            client.Close();
        }
    }
}
