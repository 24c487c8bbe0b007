// Stand-in for the portal API and the release store, written for this project: the program's start.
using System;
using System.Threading;

namespace PortalApi
{
    // PortalApi.exe [--port N] [--email ADDRESS] [--releases FOLDER]: serves until it is stopped.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 0;
            string email = "user@example.com";
            string releases = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--email": email = args[i + 1]; break;
                    case "--releases": releases = args[i + 1]; break;
                    default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
                }
            }

            using (var server = new PortalApiServer(port, email, releases, Console.Out))
            {
                server.Start();
                Console.Out.WriteLine("[PortalApi] Listening on " + server.BaseUrl + " (signed in as " + email
                    + (releases == null ? ", no release folder" : ", releases from " + releases) + ")");
                Console.Out.Flush();
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
