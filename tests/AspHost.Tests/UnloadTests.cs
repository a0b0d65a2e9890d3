/*
 * Each test builds its own Server instead of sharing a fixture, because it unloads and reloads the
 * engine or drives the broker directly. That would disturb a shared site.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using WebServer;
using Xunit;

namespace AspHost.Tests
{
    public class UnloadTests
    {
        private static Server Start(StringWriter log)
        {
            Server server = new Server(log);
            server.Load(SiteFixture.SiteDir, "/", null);
            server.Listen(0);
            return server;
        }

        [Fact]
        public void UnloadReachesTheServerAndANewEngineServes()
        {
            StringWriter log = new StringWriter();
            Server server = Start(log);
            // The key is kept to show that reloading creates a new engine with a different host
            // key.
            int key = server.Engine.HostKey;
            // The engine's app domain carries the site name.
            Assert.Equal(server.SiteName, server.Engine.Domain.FriendlyName);
            Assert.Contains("Value: 42", Http.Get(server.Port, "/Default.aspx").Text);

            server.Unload();
            lock (log)
                Assert.Contains("HostUnloaded: " + server.SiteName + ", HostKey " + key + ", 0 queued", log.ToString());

            server.Load(SiteFixture.SiteDir, "/", null);
            Assert.NotEqual(key, server.Engine.HostKey);
            Assert.Contains("Value: 42", Http.Get(server.Port, "/Default.aspx").Text);
            server.Unload();
        }

        [Fact]
        public void XSendFileWritesTheHeaderAndTheFileSlice()
        {
            StringWriter log = new StringWriter();
            Server server = Start(log);
            string id;
            try
            {
                using (Http http = new Http(server.Port))
                {
                    // The request stays open while the page waits for a body that never comes.
                    http.Write("POST /Default.aspx HTTP/1.1\r\nHost: x\r\nContent-Length: 100\r\n\r\n");
                    // The pause gives the server time to log the request line, from which the
                    // request id is read.
                    Thread.Sleep(1000);
                    lock (log)
                        id = Regex.Match(log.ToString(), "request ([0-9]+): POST /Default.aspx").Groups[1].Value;
                    string file = Path.Combine(SiteFixture.SiteDir, "hello.txt");
                    // With offset 6 and length 4, the slice of "Hello from a static file.\n" is
                    // "from". It follows the given header with Content-Length: 4. The log then
                    // shows the connection closed without keep-alive.
                    server.Broker.XSendFile(int.Parse(id), file, 6, 4, Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 4\r\n\r\n"), false);
                    Http.Response response = http.Read();
                    Assert.Equal(200, response.Status);
                    Assert.Equal("from", response.Text);
                }
                lock (log)
                    Assert.Contains("Close: request " + id + ", keep-alive False", log.ToString());
            }
            finally
            {
                server.Unload();
            }
        }
    }
}
