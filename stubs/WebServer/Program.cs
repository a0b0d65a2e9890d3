// Stand-in for the web server that loads this back end: its command line.
using System;
using Mono.Unix;
using Mono.Unix.Native;

namespace WebServer
{
    public static class Program
    {
        /// <summary>
        /// WebServer.exe SITE_DIR PORT [VIRTUAL_PATH] [OWIN_CLASS,OWIN.dll]
        /// A line "unload" on standard input, or Ctrl+C, unloads the site; "load" loads it again.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: WebServer.exe SITE_DIR PORT [VIRTUAL_PATH] [OWIN_CLASS,OWIN.dll]");
                return 2;
            }
            string vPath = args.Length > 2 ? args[2] : "/";
            string owin = args.Length > 3 ? args[3] : null;
            Server server = new Server(Console.Out);
            try
            {
                server.Load(args[0], vPath, owin);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            server.Listen(int.Parse(args[1]));
            Console.WriteLine("Listening on 127.0.0.1:" + server.Port);
            new System.Threading.Thread(() =>
            {
                new UnixSignal(Signum.SIGINT).WaitOne();
                server.Unload();
                Environment.Exit(0);
            }) { IsBackground = true }.Start();
            for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
            {
                if (line == "unload")
                    server.Unload();
                else if (line == "load" && server.Engine == null)
                    server.Load(args[0], vPath, owin);
            }
            while (server.Engine != null)
                System.Threading.Thread.Sleep(1000);
            return 0;
        }
    }
}
