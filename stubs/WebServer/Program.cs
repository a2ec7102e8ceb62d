// Stand-in for the remote web servers the program talks to: the command line start of the
// stand-in web server ("WebServer.exe [port] [catalog]").
using System;
using System.Threading;

namespace WebServer
{
    public static class Program
    {
        /// <summary>
        /// Serves on 127.0.0.1:[port] (default 8118) from [catalog] (default: the catalog beside
        /// the exe) until the process is ended.
        /// </summary>
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8118;
            StandInServer server = new StandInServer(port, args.Length > 1 ? args[1] : null) { Log = Console.Out };
            server.Start();
            Console.WriteLine("Stand-in web server: proxy at 127.0.0.1:{0}, catalog {1}", server.Port, server.CatalogFolder);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
