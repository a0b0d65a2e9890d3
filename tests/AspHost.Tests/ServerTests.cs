using System;
using System.IO;
using System.Text;
using WebServer;
using Xunit;

namespace AspHost.Tests
{
    /// <summary>
    /// The ASP.NET request jobs, through the server stand-in and the example site.
    /// </summary>
    public class ServerTests : IClassFixture<SiteFixture>, IClassFixture<MountedSiteFixture>
    {
        private readonly SiteFixture site;
        private readonly MountedSiteFixture mounted;

        public ServerTests(SiteFixture site, MountedSiteFixture mounted)
        {
            this.site = site;
            this.mounted = mounted;
        }

        [Fact]
        public void StartPrintsTheEngineValuesFromWebConfig()
        {
            // Load prints engine settings read from the site's web.config, including the host key
            // of the engine it created.
            string log = site.LogText;
            Assert.Contains("MaxRequestLength: 4096", log);
            Assert.Contains("AspxExtFromWebconfig: data,", log);
            Assert.Contains("HostKey: " + site.Server.Engine.HostKey, log);
        }

        [Fact]
        public void AnEmptySiteFolderIsRefused()
        {
            // An empty physical path is refused with this exact message.
            Exception ex = Assert.ThrowsAny<Exception>(() => new Server(new StringWriter()).Load("", "/", null));
            Assert.Equal("Site physical path is null.", ex.Message);
        }

        [Fact]
        public void ServesTwoPagesOnOneKeepAliveConnection()
        {
            using (Http http = new Http(site.Port))
            {
                for (int i = 0; i < 2; i++)
                {
                    Http.Response response = http.Send("GET", "/Default.aspx", null, null);
                    Assert.Equal(200, response.Status);
                    Assert.Contains("Value: 42", response.Text);
                    // Each response carries Connection: Keep-Alive, and the second request reuses
                    // the same connection.
                    Assert.Equal("Keep-Alive", response.Header("Connection"));
                }
            }
        }

        [Fact]
        public void ServesAStaticFile()
        {
            Http.Response response = Http.Get(site.Port, "/hello.txt");
            Assert.Equal(200, response.Status);
            byte[] file = File.ReadAllBytes(Path.Combine(SiteFixture.SiteDir, "hello.txt"));
            Assert.Equal(file.Length.ToString(), response.Header("Content-Length"));
            Assert.Equal(file, response.Body);
        }

        [Fact]
        public void ReadsALargePostedForm()
        {
            // "field=" plus 200000 'a' makes a 200006-byte body. The page reports the
            // 200000-character value it parsed.
            byte[] body = Encoding.ASCII.GetBytes("field=" + new string('a', 200000));
            using (Http http = new Http(site.Port))
            {
                Http.Response response = http.Send("POST", "/Default.aspx",
                    "Content-Type: application/x-www-form-urlencoded\r\nContent-Length: " + body.Length + "\r\n", body);
                Assert.Contains("Field length: 200000", response.Text);
            }
        }

        [Fact]
        public void PassesThePathInfo()
        {
            Assert.Contains("PathInfo: /extra", Http.Get(site.Port, "/Default.aspx/extra").Text);
        }

        [Fact]
        public void RedirectsTheMountedRootToItsSlash()
        {
            // "/app" without its slash gets a 301 to the absolute "/app/" URL, including host and
            // port. The mounted path still splits off path info.
            Http.Response response = Http.Get(mounted.Port, "/app");
            Assert.Equal(301, response.Status);
            Assert.Equal("http://127.0.0.1:" + mounted.Port + "/app/", response.Header("Location"));
            Assert.Contains("PathInfo: /x", Http.Get(mounted.Port, "/app/Default.aspx/x").Text);
        }

        [Fact]
        public void RefusesAPathThroughADotFolder()
        {
            // A segment starting with a dot is refused with 400, and the file's text must not
            // appear in the answer.
            Http.Response response = Http.Get(site.Port, "/.hidden/secret.txt");
            Assert.Equal(400, response.Status);
            Assert.Contains("--- BAD REQUEST ---", response.Text);
            Assert.DoesNotContain("never be served", response.Text);
        }

        [Fact]
        public void SendsALargeResponseWholeToASlowClient()
        {
            using (Http http = new Http(site.Port, 4096))
            {
                Http.Response response = http.Send("GET", "/Big.aspx", null, null, 65536);
                Assert.Equal(200, response.Status);
                // The body must be exactly 1 + 65536 * 64 = 4194305 bytes and contain "abcde\n"
                // exactly 65536 times, so no part was dropped or repeated.
                Assert.Equal(1 + 65536 * 64, response.Body.Length);
                Assert.Equal(65536, Encoding.ASCII.GetString(response.Body).Split(new[] { "abcde\n" }, StringSplitOptions.None).Length - 1);
            }
        }

        [Fact]
        public void HandsACachedPageToTheServerCache()
        {
            Http.Response response = Http.Get(site.Port, "/Cached.aspx");
            Assert.Equal(200, response.Status);
            // The PageCache-Time header is not passed to the client. The cache entry appears in
            // the log with its 60 s lifetime and the body length.
            Assert.Null(response.Header("PageCache-Time"));
            Assert.Contains(", 60 s, " + response.Body.Length + " bytes", site.WaitForLog(", 60 s, " + response.Body.Length + " bytes"));
        }
    }
}
