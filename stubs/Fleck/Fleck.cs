// Stand-in for the Fleck WebSocket library, which the NuGet registry here does not serve.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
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
        /// <summary>
        /// Setting the level has no effect in this stub, unlike Fleck, where it filters what the
        /// library logs.
        /// </summary>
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
        // Appended to the client's key to make the handshake's answer (RFC 6455).
        private const string KeyGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private readonly TcpListener listener;

        // location is "ws://host:port"; the server listens on that port on all addresses.
        public WebSocketServer(string location)
        {
            // This stub drops the host and scheme; Fleck binds to the address given in the
            // location and serves wss when given a certificate.
            listener = new TcpListener(IPAddress.Any, new Uri(location).Port);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client, config));
                }
            });
        }

        private static async Task Serve(TcpClient client, Action<IWebSocketConnection> config)
        {
            using NetworkStream stream = client.GetStream();
            var request = new StringBuilder();
            while (!request.ToString().EndsWith("\r\n\r\n"))
            {
                int next = stream.ReadByte();
                if (next < 0)
                {
                    return;
                }
                request.Append((char)next);
            }
            string key = Regex.Match(request.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + KeyGuid)));
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));
            WebSocket socket = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
            var connection = new Connection(socket);
            config(connection);
            // A handler that config did not set is null here, so an unset OnOpen, OnMessage or
            // OnClose throws, unlike Fleck, whose connections start with empty handlers.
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
                        // Answers the close frame, one at a time with the sends.
                        lock (connection)
                        {
                            socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).GetAwaiter().GetResult();
                        }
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

        private class Connection(WebSocket socket) : IWebSocketConnection
        {
            public Action OnOpen { get; set; }
            public Action OnClose { get; set; }
            public Action<string> OnMessage { get; set; }

            // Sends from several threads go one at a time; a send to a closed connection is dropped.
            public void Send(string message)
            {
                lock (this)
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
        }
    }
}
