// Stand-in for the Fleck WebSocket library, which the NuGet registry here does not serve.
// It holds only what TCI_Server.cs calls; the framework's HttpListener and WebSocket do the protocol.
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    public enum LogLevel
    {
        Warn
    }

    public static class FleckLog
    {
        // Kept for the caller; this stand-in writes no log.
        public static LogLevel Level { get; set; }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        void Send(string message);
    }

    public class WebSocketServer
    {
        private readonly HttpListener listener = new HttpListener();

        // location is "ws://host:port"; the server listens on that port on all addresses.
        public WebSocketServer(string location)
        {
            listener.Prefixes.Add("http://*:" + new Uri(location).Port + "/");
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    _ = Serve(context, config);
                }
            });
        }

        private static async Task Serve(HttpListenerContext context, Action<IWebSocketConnection> config)
        {
            WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var connection = new Connection(socket);
            config(connection);
            connection.OnOpen();
            var buffer = new byte[4096];
            var text = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        connection.Close();
                        break;
                    }
                    text.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            connection.OnMessage(Encoding.UTF8.GetString(text.ToArray()));
                        }
                        text.SetLength(0);
                    }
                }
            }
            catch (WebSocketException)
            {
                // The client dropped without a close frame.
            }
            connection.OnClose();
        }

        private class Connection : IWebSocketConnection
        {
            private readonly WebSocket socket;
            private readonly object sending = new object();

            public Connection(WebSocket socket)
            {
                this.socket = socket;
            }

            public Action OnOpen { get; set; }
            public Action OnClose { get; set; }
            public Action<string> OnMessage { get; set; }

            // Sends from several threads go one at a time; a send to a closed connection is dropped.
            public void Send(string message)
            {
                lock (sending)
                {
                    try
                    {
                        socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
                    }
                    catch (WebSocketException)
                    {
                    }
                }
            }

            // Answers the client's close frame, one at a time with the sends.
            public void Close()
            {
                lock (sending)
                {
                    socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).GetAwaiter().GetResult();
                }
            }
        }
    }
}
