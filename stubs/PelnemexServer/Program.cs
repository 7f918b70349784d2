// Stand-in for the Pelnemex web API server, which can't be had here. It answers, from data kept in
// memory, the requests that Pelnemex.Data sends: see PelnemexServer.cs.
// Usage: dotnet run --project stubs/PelnemexServer -- --port 8080 --user admin:secret [--user ...] [--content DIR]
using System;
using System.Collections.Generic;
using System.Threading;

namespace Pelnemex.StandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = 8080;
            var users = new List<string>();
            string content = null;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--user": users.Add(args[i + 1]); break;
                    case "--content": content = args[i + 1]; break;
                    default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
                }
            }

            using var server = new PelnemexServer(port, users, content);
            server.Start();
            Console.WriteLine("Pelnemex stand-in listening on " + server.BaseAddress + " (Web API form: " + server.BaseAddress + "wwwopac.ashx)");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            return 0;
        }
    }
}
