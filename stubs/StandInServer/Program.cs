// Stand-in for the server that the connector's contracts belong to: serves on 127.0.0.1 until
// its standard input ends.
//   StandInServer.exe --port 2230 --user admin:admin [--user DOMAIN\name:] ...
// A second mode, for tests, is one app of the user that connects with single sign-on, in a
// process of its own:
//   StandInServer.exe --sso-app [--reconnect] [--hang-in-dialog]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Connection.UcSingleSignOn;
using Unity;

namespace CALBEREL.Atlas.StandIn
{
    public static class Program
    {
        public static int Main(string[] a_args)
        {
            if (a_args.Contains("--sso-app"))
            {
                return RunSsoApp(a_args.Contains("--reconnect"), a_args.Contains("--hang-in-dialog"));
            }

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

        /// <summary>
        /// Prints "State X" for each connection state and "Greet ran" when the client method
        /// "Greet" runs, until its standard input ends.
        /// </summary>
        private static int RunSsoApp(bool a_automaticReconnect, bool a_hangInDialog)
        {
            using (ATClientConnector connector = ATClientConnector.CreateWithUcSingleSignOn<IStandInContract>(new AppDialog(a_hangInDialog), a_automaticReconnect))
            {
                connector.ConnectionStateInfo.ConnectionStateChanged += (s, e) => Console.WriteLine($"State {e.State}");
                var service = connector.Unity.Resolve<IATUcSingleSignOnService>();
                service.RegisterAndReplaceClientMethod("Greet", p =>
                {
                    Console.WriteLine("Greet ran");
                    return new ATUcSingleSignOnMethodResult { MethodId = p.MethodId, Result = true, ErrorMessage = "hello from the app" };
                });
                connector.OpenAsync();
                Console.In.ReadToEnd();
            }
            return 0;
        }

        /// <summary>
        /// The app's dialog: cancels, or never answers, as a hung app.
        /// </summary>
        private class AppDialog : IATConnectionDialogHandler
        {
            private readonly bool m_hang;

            public AppDialog(bool a_hang) => m_hang = a_hang;

            public ATConnectionDialogResult Show(ATConnectionDialogInit a_init)
            {
                Console.WriteLine("Dialog shown");
                if (m_hang)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
                return new ATConnectionDialogResult { Button = ATConnectionDialogResultButton.None };
            }
        }
    }
}
