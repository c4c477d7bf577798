/*
 * Provides a free loopback port, an HttpServer configured by a callback and started on that port,
 * and a ClientWebSocket wrapper. The wrapper sends text and queues each complete text message it
 * receives. The Client connects in its constructor and starts a background receive loop that runs
 * while the socket is open. Tests read Received with a timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp.Server;

namespace TorviLor.Tests
{
    /// <summary>
    /// The program's HttpServer on a free loopback port, and a WebSocket client for it (the
    /// framework's: websocket-sharp's client dispatches through Delegate.BeginInvoke, which .NET
    /// does not support).
    /// </summary>
    internal static class Loopback
    {
        public static int FreePort()
        {
            // Binding port 0 lets the system pick an unused port, which is read back and released
            // for the server to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static HttpServer StartServer(Action<HttpServer> setUp)
        {
            var server = new HttpServer(IPAddress.Loopback, FreePort());
            // Services are added before Start, so the server listens with its paths already in
            // place.
            setUp(server);
            server.Start();
            return server;
        }

        internal sealed class Client : IDisposable
        {
            private readonly ClientWebSocket _socket = new ClientWebSocket();
            public readonly BlockingCollection<string> Received = new BlockingCollection<string>();

            public Client(HttpServer server, string path)
            {
                Assert(_socket.ConnectAsync(new Uri($"ws://127.0.0.1:{server.Port}{path}"), CancellationToken.None));
                // Not awaited: the loop runs on the thread pool for the life of the socket.
                Task.Run(Receive);
            }

            public WebSocketState State => _socket.State;

            public void Send(string text)
            {
                Assert(_socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None));
            }

            private async Task Receive()
            {
                // A message longer than 64 KiB arrives over several reads, and the fragments are
                // joined until EndOfMessage.
                var buffer = new byte[1 << 16];
                var text = new StringBuilder();
                while (_socket.State == WebSocketState.Open)
                {
                    var result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                    text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    if (result.EndOfMessage && result.MessageType == WebSocketMessageType.Text)
                    {
                        Received.Add(text.ToString());
                        text.Clear();
                    }
                }
            }

            private static void Assert(Task task)
            {
                // Fails the test if connecting or sending takes more than 5 s. A faulted task
                // throws from Wait instead.
                Xunit.Assert.True(task.Wait(5000));
            }

            public void Dispose()
            {
                _socket.Dispose();
            }
        }
    }
}
