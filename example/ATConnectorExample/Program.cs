/*
 * Starts a StandInServer on a free port with a single user entry and connects a custom-login
 * ATClientConnector to it. A callback handler is registered in the connector's Unity container
 * before the connection opens. After opening, the program resolves the sample contract and asks
 * the server to send a message. It then waits up to ten seconds for that callback, closes the
 * connector and prints the state at each step. It returns 1 when opening fails and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.StandIn;
using Unity;

namespace CALBEREL.Atlas.Example
{
    /// <summary>
    /// Connects to the stand-in server with a custom login, shows the state and the user, receives
    /// one callback and closes. The flags -server, -port, -user and -password replace the login.
    /// </summary>
    public static class Program
    {
        private class MessageHandler : IStandInCallback
        {
            /// <summary>
            /// TrySetResult never throws on a second call, so only the first message's text is kept
            /// and any later OnMessage calls are ignored.
            /// </summary>
            public readonly TaskCompletionSource<string> Received = new TaskCompletionSource<string>();
            public void OnMessage(string a_text) => Received.TrySetResult(a_text);
            public void ConnectionClosingByServer(string a_disconnectReason, int a_reconnectTryInSeconds) { }
            public void ServerInfoStateFlagsChanged(ATServerInfoStateFlags a_serverInfoStateFlags) { }
            public void OnOrdered(int a_number) { }
        }

        public static int Main()
        {
            // Disposing the server at the end of this block also happens on the early return
            // below.
            using (var server = new StandInServer(StandInServer.FreePort(), new Dictionary<string, string> { { "admin", "admin" } }))
            {
                server.Start();
                // The server listens on loopback at its own chosen port, and automatic reconnect
                // is switched off for this connection.
                var login = new ATClientConnectorWithCustomLoginParam(typeof(IStandInContract)) { ServerHost = "127.0.0.1", ServerPort = server.Port, AutomaticReconnect = false };
                using (ATClientConnector connector = ATClientConnector.CreateWithCustomLogin(login))
                {
                    var handler = new MessageHandler();
                    // The handler is registered before OpenInstantly, so it is already in the
                    // container when the connection is set up.
                    connector.Unity.RegisterInstance<IStandInCallback>(handler);
                    try
                    {
                        // A failing open surfaces here as an exception; its type and message are
                        // printed and the program ends with exit code 1.
                        connector.OpenInstantly();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Not connected: {ex.GetType().Name}: {ex.Message}");
                        return 1;
                    }
                    Console.WriteLine($"State: {connector.State}, user: {connector.ConnectionStateInfo.UserInfo.Fullname}");

                    connector.Unity.Resolve<IStandInSampleContract>().SendMessage("Hello from the server");
                    // Wait returns false if no callback arrives within ten seconds, and "none" is
                    // printed then; Result is read only after the task has completed.
                    Console.WriteLine("Callback: " + (handler.Received.Task.Wait(TimeSpan.FromSeconds(10)) ? handler.Received.Task.Result : "none"));

                    connector.Close();
                    Console.WriteLine($"State: {connector.State}");
                }
            }
            return 0;
        }
    }
}
