using System.Text;
using Xunit;

namespace AspHost.Tests
{
    /// <summary>
    /// The OWIN jobs, through the server stand-in and the example OWIN app.
    /// </summary>
    public class OwinTests : IClassFixture<OwinSiteFixture>, IClassFixture<MissingOwinSiteFixture>
    {
        private readonly OwinSiteFixture site;
        private readonly MissingOwinSiteFixture missing;

        public OwinTests(OwinSiteFixture site, MissingOwinSiteFixture missing)
        {
            this.site = site;
            this.missing = missing;
        }

        [Fact]
        public void AnswersWithTheAppsStatusHeaderAndBodyOnOneConnection()
        {
            using (Http http = new Http(site.Port))
            {
                // Two requests on one connection show that it stays open and usable after the
                // app's first response.
                for (int i = 0; i < 2; i++)
                {
                    Http.Response response = http.Send("GET", "/some/path?n=" + i, "X-Name: bob\r\n", null);
                    Assert.Equal(202, response.Status);
                    Assert.Equal("OwinApp", response.Header("X-Owin-App"));
                    // The app echoes the method, path, query, X-Name header and body length, so
                    // the second pass expects "query=n=1 name=bob length=0".
                    Assert.Equal("method=GET path=/some/path query=n=" + i + " name=bob length=0", response.Text);
                    Assert.Equal(response.Body.Length.ToString(), response.Header("Content-Length"));
                }
            }
        }

        [Fact]
        public void ReadsTheWholeBodyByLengthAndChunked()
        {
            // 300000 zero bytes are sent with a Content-Length header, and the app reports the
            // count it actually read.
            byte[] body = new byte[300000];
            using (Http http = new Http(site.Port))
            {
                Http.Response response = http.Send("POST", "/up", "Content-Length: " + body.Length + "\r\n", body);
                Assert.EndsWith("length=300000", response.Text);

                http.Write("POST /up HTTP/1.1\r\nHost: x\r\nTransfer-Encoding: chunked\r\n\r\n");
                // Each chunk header 1f40 is hex for 8000, matching the 8000 'x' bytes after it.
                // Three such chunks plus the 5-byte "hello" chunk give 3 * 8000 + 5 = 24005, and
                // the zero-length chunk ends the body.
                for (int i = 0; i < 3; i++)
                    http.Write("1f40\r\n" + new string('x', 8000) + "\r\n");
                http.Write("5\r\nhello\r\n0\r\n\r\n");
                Assert.EndsWith("length=24005", http.Read().Text);
            }
        }

        [Fact]
        public void AsksForALength()
        {
            using (Http http = new Http(site.Port))
            {
                // A POST with neither Content-Length nor Transfer-Encoding, so the body length
                // cannot be known.
                Http.Response response = http.Send("POST", "/up", null, null);
                Assert.Equal(411, response.Status);
                Assert.Contains("The request must be chunked or have a content length.", response.Text);
            }
        }

        [Fact]
        public void AnswersAnAppFailureWithTheRuntimeErrorPageAndEndsTheRequest()
        {
            // The log length is taken first so that the match below only sees lines written after
            // this request.
            int before = site.LogText.Length;
            Http.Response response = Http.Get(site.Port, "/throw");
            Assert.Equal(500, response.Status);
            Assert.Contains("<title>Runtime Error</title>", response.Text);
            Assert.Contains("The app threw on purpose.", response.Text);
            // The close line can appear after the response arrives, so the test waits for it
            // before matching.
            site.WaitForLog("keep-alive False");
            Assert.Matches("Close: request [0-9]+, keep-alive False", site.LogText.Substring(before));
        }

        [Fact]
        public void LeavesPagesToAspNet()
        {
            Assert.Contains("Value: 42", Http.Get(site.Port, "/Default.aspx").Text);
        }

        [Fact]
        public void AMissingClassIsLoggedAndAspNetServes()
        {
            Assert.Contains("syslog: OWIN Adapter failed to initialize.", missing.LogText);
            Assert.Equal("Hello from a static file.\n", Http.Get(missing.Port, "/hello.txt").Text);
        }
    }
}
