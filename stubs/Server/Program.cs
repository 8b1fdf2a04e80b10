// Start of the stand-in server: dotnet run --project stubs/Server -- <port> [user] [password]
using System;
using System.Threading;

namespace Server
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 0;
            if (args.Length > 0 && !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: Server <port> [user] [password]");
                return 2;
            }
            string user = args.Length > 1 ? args[1] : "user";
            string password = args.Length > 2 ? args[2] : "secret";

            using var server = new StandInServer(port, user, password);
            server.Start();
            Console.WriteLine($"Listening on http://127.0.0.1:{server.Port}/ (Basic user: {user})");

            using var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            return 0;
        }
    }
}
