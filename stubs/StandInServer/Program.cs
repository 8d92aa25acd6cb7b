// Stand-in for the server that the connector's contracts belong to: serves on 127.0.0.1 until
// its standard input ends.
//   StandInServer.exe --port 2230 --user admin:admin [--user DOMAIN\name:] ...
using System;
using System.Collections.Generic;

namespace CALBEREL.Atlas.StandIn
{
    public static class Program
    {
        public static int Main(string[] a_args)
        {
            int port = 2230;
            var users = new Dictionary<string, string>();
            for (int i = 0; i + 1 < a_args.Length; i += 2)
            {
                if (a_args[i] == "--port")
                {
                    port = int.Parse(a_args[i + 1]);
                }
                else if (a_args[i] == "--user")
                {
                    string[] user = a_args[i + 1].Split(new[] { ':' }, 2);
                    users[user[0]] = user.Length > 1 ? user[1] : string.Empty;
                }
            }

            using (var server = new StandInServer(port, users))
            {
                server.Start();
                Console.WriteLine($"Serving on {server.Address}");
                Console.In.ReadToEnd();
            }
            return 0;
        }
    }
}
