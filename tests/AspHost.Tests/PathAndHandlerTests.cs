/*
 * Checks how AspxWorkerRequest splits a request path into file path and path info, and how it maps
 * relative virtual paths to files. It also checks which handler patterns WildcardMatcher accepts.
 * A small IHostResponse stub plays the host, backed by a fresh temporary folder holding
 * Default.aspx and dir/page.aspx. The splitting can therefore find which prefixes of a path exist
 * on disk.
 */
using System.IO;
using System.Text;
using AspHost;
using Xunit;
using zaltaDor;

namespace AspHost.Tests
{
    public class PathAndHandlerTests
    {
        // The host as AspxWorkerRequest sees it: a site folder, a virtual path and a handler test.
        private sealed class Site : IHostResponse
        {
            public string Root;
            public string VirtualPath { get; set; } = "/";
            public string HandlerPath;
            public string PhysicalPath { get { return Root; } }
            public void SetSiteName(string value) { }
            public string SiteName { get { return "test"; } }
            public void AddCacheData(int requestId, byte[] data, int cacheTime) { }
            public void WriteSysLog(string message) { }
            /// <summary>
            /// This is the stub's only real behavior: a path counts as a handler URL only when it
            /// equals HandlerPath exactly.
            /// </summary>
            public bool IsHttpHandlersUrl(string verb, string absolutePath) { return absolutePath == HandlerPath; }
            public void End(int requestId, bool keepAlive = false) { }
            public Encoding ResponseEncoding { get { return Encoding.UTF8; } }
            /// <summary>
            /// A new cache is returned on every read, so no mapping is remembered between lookups.
            /// </summary>
            public PathMapCache PathCache { get { return new PathMapCache(); } }
            public void Attach(IAspxRequestBroker broker) { }
            public long TickCount { get { return 0; } }
        }

        private static Site MakeSite(string virtualPath)
        {
            // Each call gets its own GUID-named folder, so tests share no files. The trailing
            // slash lets root + "dir" and root + "Default.aspx" form paths inside it.
            string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "paths-" + System.Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(root + "dir");
            File.WriteAllText(root + "Default.aspx", "");
            File.WriteAllText(root + "dir/page.aspx", "");
            return new Site { Root = root, VirtualPath = virtualPath };
        }

        /// <summary>
        /// In these cases the split falls after an .aspx file that exists under the virtual path,
        /// and the rest becomes path info. A missing file ("/dir/missing.aspx/a") or a path outside
        /// the "/app" mount stays whole, with empty path info.
        /// </summary>
        [Theory]
        [InlineData("/", "/Default.aspx/extra", "/Default.aspx", "/extra")]
        [InlineData("/", "/dir/page.aspx/a/b", "/dir/page.aspx", "/a/b")]
        [InlineData("/", "/dir/missing.aspx/a", "/dir/missing.aspx/a", "")]
        [InlineData("/", "/Default.aspx", "/Default.aspx", "")]
        [InlineData("/app", "/app/Default.aspx/x", "/app/Default.aspx", "/x")]
        [InlineData("/app", "/other/Default.aspx/x", "/other/Default.aspx/x", "")]
        public void SplitsFilePathFromPathInfo(string virtualPath, string path, string filePath, string pathInfo)
        {
            string file, info;
            AspxWorkerRequest.GetPathsFromUri(MakeSite(virtualPath), "GET", path, out file, out info);
            Assert.Equal(filePath, file);
            Assert.Equal(pathInfo, info);
        }

        [Fact]
        public unsafe void MapsParentSegmentsAndKeepsThePathInsideTheSite()
        {
            Site site = MakeSite("/");
            // The request path /dir/page.aspx makes relative paths resolve from /dir/.
            System.IntPtr block = RequestBlockTests.FillBlock("GET /dir/page.aspx HTTP/1.1\r\nHost: x\r\n\r\n", "GET /dir/page.aspx HTTP/1.1");
            try
            {
                AspxWorkerRequest request = new AspxWorkerRequest(site, (byte*)block);
                // "../Default.aspx" climbs from /dir/ to the site root and maps to the file there.
                // "../../outside.txt" would climb above the root, so MapPath must throw
                // HttpException.
                Assert.Equal(site.Root + "Default.aspx", request.MapPath("../Default.aspx"));
                Assert.Throws<System.Web.HttpException>(() => request.MapPath("../../outside.txt"));
            }
            finally
            {
                // FillBlock allocated the block with AllocHGlobal, so it is freed here even when
                // an assert fails.
                System.Runtime.InteropServices.Marshal.FreeHGlobal(block);
            }
        }

        [Fact]
        public void AHandlerPathIsNotSplit()
        {
            Site site = MakeSite("/");
            site.HandlerPath = "/Default.aspx/extra";
            string file, info;
            AspxWorkerRequest.GetPathsFromUri(site, "GET", "/Default.aspx/extra", out file, out info);
            Assert.Equal("/Default.aspx/extra", file);
            Assert.Equal("", info);
        }

        /// <summary>
        /// As the cases show, a pattern without a slash matches the end of the path. '*' spans any
        /// run of characters and '?' exactly one, so "x?.ashx" rejects "x12.ashx". With the second
        /// argument true, "X?.ASHX" matches "x1.ashx". A path ending in "/" does not match
        /// "page.ashx".
        /// </summary>
        [Theory]
        [InlineData("*.ashx", "/app/x.ashx", true)]
        [InlineData("x*.ashx", "x1.ashx", true)]
        [InlineData("x?.ashx", "x12.ashx", false)]
        [InlineData("X?.ASHX", "x1.ashx", true)]
        [InlineData("page.ashx", "/app/page.ashx", true)]
        [InlineData("page.ashx", "/app/", false)]
        [InlineData("*", "/anything", true)]
        public void MatchesHandlerPatterns(string pattern, string path, bool matches)
        {
            Assert.Equal(matches, new WildcardMatcher(pattern, true).IsMatch(path));
        }

        [Fact]
        public void RefusesAPatternWithASeparator()
        {
            // With the one-argument constructor, a pattern containing '/' is refused with
            // ArgumentException.
            Assert.Throws<System.ArgumentException>(() => new WildcardMatcher("a/b.ashx"));
        }
    }
}
