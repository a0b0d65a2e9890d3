/*
 * A small OWIN app. It counts the request body, answers 202 with a line of request facts, and
 * faults for /throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace OwinApp
{
    /// <summary>
    /// The plainest OWIN app: it answers from the request environment, and throws for /throw.
    /// </summary>
    public class Startup
    {
        public async Task Invoke(IDictionary<string, object> env)
        {
            string path = (string)env["owin.RequestPath"];
            // Invoke is async, so this throw faults the returned task rather than throwing from
            // the call.
            if (path == "/throw")
                throw new InvalidOperationException("The app threw on purpose.");

            var headers = (IDictionary<string, string[]>)env["owin.RequestHeaders"];
            string[] name;
            // name stays null when the header is absent. The adapter's dictionary ignores case, so
            // "x-name" also matches.
            headers.TryGetValue("X-Name", out name);
            long length = 0;
            var body = (Stream)env["owin.RequestBody"];
            byte[] buffer = new byte[8192];
            // Reads the body to its end only to count the bytes; the body is not kept.
            for (int read; (read = await body.ReadAsync(buffer, 0, buffer.Length)) > 0; )
                length += read;

            string text = string.Format("method={0} path={1} query={2} name={3} length={4}",
                env["owin.RequestMethod"], path, env["owin.RequestQueryString"], name == null ? "" : name[0], length);
            byte[] data = Encoding.UTF8.GetBytes(text);
            // Overwrites the default 200, and the adapter reads this value back when it writes the
            // response.
            env["owin.ResponseStatusCode"] = 202;
            var responseHeaders = (IDictionary<string, string[]>)env["owin.ResponseHeaders"];
            responseHeaders["Content-Type"] = new[] { "text/plain" };
            responseHeaders["X-Owin-App"] = new[] { "OwinApp" };
            await ((Stream)env["owin.ResponseBody"]).WriteAsync(data, 0, data.Length);
        }
    }
}
