/*
 * An xUnit class fixture that creates a Server writing to an in-memory log, loads the example site
 * and listens on port 0. Port 0 lets the operating system pick a free port, which Port then
 * reports. Subclasses change only the virtual path and the OWIN startup class name passed to Load.
 * Dispose unloads the site.
 */
using System;
using System.IO;
using System.Threading;
using WebServer;

namespace AspHost.Tests
{
    /// <summary>
    /// The stand-in server with the example site loaded, listening on a free port.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        public readonly StringWriter Log = new StringWriter();
        public readonly Server Server;

        public SiteFixture() : this("/", null)
        {
        }

        protected SiteFixture(string virtualPath, string owin)
        {
            Server = new Server(Log);
            Server.Load(SiteDir, virtualPath, owin);
            Server.Listen(0);
        }

        public int Port { get { return Server.Port; } }

        public static string SiteDir
        {
            get
            {
                string dir = Path.GetDirectoryName(typeof(SiteFixture).Assembly.Location);
                // Walks up from the test assembly's folder until one contains example/site. With
                // no such folder above it, the walk passes the root and ends in an exception.
                while (!Directory.Exists(Path.Combine(dir, "example/site")))
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return Path.Combine(dir, "example/site");
            }
        }

        /// <summary>
        /// The log as printed so far, waiting up to ten seconds for a line holding text.
        /// </summary>
        public string WaitForLog(string text)
        {
            // Up to 100 checks 100 ms apart, about ten seconds. The log is returned whether or not
            // the text appeared, and the caller asserts.
            for (int i = 0; i < 100 && !LogText.Contains(text); i++)
                Thread.Sleep(100);
            return LogText;
        }

        public string LogText
        {
            get
            {
                // The read locks the writer, as UnloadTests does, so it is serialized with other
                // code that locks the same StringWriter.
                lock (Log)
                    return Log.ToString();
            }
        }

        public void Dispose()
        {
            Server.Unload();
        }
    }

    public class MountedSiteFixture : SiteFixture
    {
        public MountedSiteFixture() : base("/app", null)
        {
        }
    }

    public class OwinSiteFixture : SiteFixture
    {
        public OwinSiteFixture() : base("/", "OwinApp.Startup,OwinApp.dll")
        {
        }
    }

    public class MissingOwinSiteFixture : SiteFixture
    {
        public MissingOwinSiteFixture() : base("/", "OwinApp.NoSuchClass,OwinApp.dll")
        {
        }
    }
}
