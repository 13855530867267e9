// Stand-in for Unity's low-level network transport: a UDP host and a WebSocket host on this machine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public enum QosType
    {
        Reliable,
        ReliableFragmented,
        UnreliableFragmented,
    }

    public enum NetworkEventType
    {
        DataEvent,
        ConnectEvent,
        DisconnectEvent,
        Nothing,
    }

    public enum NetworkError
    {
        Ok,
        WrongConnection,
    }

    public class GlobalConfig
    {
    }

    public class ConnectionConfig
    {
        public readonly List<QosType> Channels = new List<QosType>();
        public int FragmentSize;
        public int WebSocketReceiveBufferMaxSize;
        public int UdpSocketReceiveBufferMaxSize;
        public string SSLCertFilePath;
        public string SSLCAFilePath;
        public string SSLPrivateKeyFilePath;

        public int AddChannel(QosType type)
        {
            Channels.Add(type);
            return Channels.Count - 1;
        }
    }

    public class HostTopology
    {
        public ConnectionConfig DefaultConfig { get; }
        public int MaxDefaultConnections { get; }

        public HostTopology(ConnectionConfig config, int maxDefaultConnections)
        {
            DefaultConfig = config;
            MaxDefaultConnections = maxDefaultConnections;
        }
    }

    public static class NetworkTransport
    {
        private static readonly ConcurrentQueue<(int host, int connection, NetworkEventType type, byte[] data)> events = new ConcurrentQueue<(int, int, NetworkEventType, byte[])>();
        private static readonly List<Func<int, byte[], bool>> senders = new List<Func<int, byte[], bool>>();

        /// <summary>
        /// Empty in this stub, unlike Unity, where Init sets up the transport layer before any host
        /// is added.
        /// </summary>
        public static void Init(GlobalConfig config)
        {
        }

        /// <summary>
        /// The topology is ignored here, so no connection limit or channel setting applies, unlike
        /// Unity. Unity runs its own connect handshake over UDP. Here, instead, an empty datagram
        /// from a new endpoint counts as a connect, and one from a known endpoint counts as a
        /// disconnect.
        /// </summary>
        public static int AddHost(HostTopology topology, int port, string ip)
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(ip), port));
            var endPoints = new ConcurrentDictionary<int, IPEndPoint>();
            var connections = new Dictionary<IPEndPoint, int>();
            var lastConnection = 0;
            var host = AddSender((connection, data) => endPoints.TryGetValue(connection, out var to) && udp.Send(data, data.Length, to) == data.Length);
            new Thread(() =>
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data;
                    try
                    {
                        data = udp.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                        continue;
                    }
                    if (connections.TryGetValue(from, out var connection))
                    {
                        if (data.Length == 0)
                        {
                            connections.Remove(from);
                            endPoints.TryRemove(connection, out _);
                            events.Enqueue((host, connection, NetworkEventType.DisconnectEvent, null));
                        }
                        else
                        {
                            events.Enqueue((host, connection, NetworkEventType.DataEvent, data));
                        }
                    }
                    else if (data.Length == 0)
                    {
                        connections[from] = ++lastConnection;
                        endPoints[lastConnection] = from;
                        events.Enqueue((host, lastConnection, NetworkEventType.ConnectEvent, null));
                    }
                }
            }) { IsBackground = true }.Start();
            return host;
        }

        /// <summary>
        /// As in AddHost, the topology is ignored here, including its connection limit.
        /// </summary>
        public static int AddWebsocketHost(HostTopology topology, int port, string ip)
        {
            var listener = new TcpListener(IPAddress.Parse(ip), port);
            listener.Start();
            var sockets = new ConcurrentDictionary<int, WebSocket>();
            var lastConnection = 0;
            var host = AddSender((connection, data) =>
            {
                if (!sockets.TryGetValue(connection, out var socket))
                {
                    return false;
                }
                try
                {
                    socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
                    return true;
                }
                catch (Exception e) when (e is WebSocketException || e is IOException || e is ObjectDisposedException)
                {
                    return false;
                }
            });
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = ServeAsync(client, Interlocked.Increment(ref lastConnection));
                }
            });
            return host;

            async Task ServeAsync(TcpClient client, int connection)
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var key = await ReadWebSocketKeyAsync(stream);
                    if (key == null)
                    {
                        return;
                    }
                    var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
                    var socket = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
                    sockets[connection] = socket;
                    events.Enqueue((host, connection, NetworkEventType.ConnectEvent, null));
                    try
                    {
                        var buffer = new byte[65535];
                        var message = new MemoryStream();
                        while (true)
                        {
                            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                            if (result.MessageType == WebSocketMessageType.Close)
                            {
                                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                                break;
                            }
                            message.Write(buffer, 0, result.Count);
                            if (result.EndOfMessage)
                            {
                                if (result.MessageType == WebSocketMessageType.Binary)
                                {
                                    events.Enqueue((host, connection, NetworkEventType.DataEvent, message.ToArray()));
                                }
                                message.SetLength(0);
                            }
                        }
                    }
                    catch (Exception e) when (e is WebSocketException || e is IOException)
                    {
                    }
                    sockets.TryRemove(connection, out _);
                    events.Enqueue((host, connection, NetworkEventType.DisconnectEvent, null));
                }
            }
        }

        private static async Task<string> ReadWebSocketKeyAsync(Stream stream)
        {
            var request = new StringBuilder();
            var one = new byte[1];
            while (!request.ToString().EndsWith("\r\n\r\n"))
            {
                if (await stream.ReadAsync(one) == 0)
                {
                    return null;
                }
                request.Append((char)one[0]);
            }
            foreach (var line in request.ToString().Split("\r\n"))
            {
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(line.IndexOf(':') + 1).Trim();
                }
            }
            return null;
        }

        private static int AddSender(Func<int, byte[], bool> sender)
        {
            senders.Add(sender);
            return senders.Count - 1;
        }

        /// <summary>
        /// Channels are not tracked in this stub, so channelId is always 0. A message longer than
        /// the buffer is cut to bufferSize and still reports Ok, where Unity reports MessageToLong.
        /// </summary>
        public static NetworkEventType Receive(out int hostId, out int connectionId, out int channelId, byte[] buffer, int bufferSize, out int receivedSize, out byte error)
        {
            channelId = 0;
            receivedSize = 0;
            error = (byte)NetworkError.Ok;
            if (!events.TryDequeue(out var e))
            {
                hostId = connectionId = -1;
                return NetworkEventType.Nothing;
            }
            hostId = e.host;
            connectionId = e.connection;
            if (e.data != null)
            {
                receivedSize = Math.Min(e.data.Length, bufferSize);
                Array.Copy(e.data, buffer, receivedSize);
            }
            return e.type;
        }

        /// <summary>
        /// The channel is ignored, so no per-channel delivery rules apply. Every failure, a bad
        /// host ID included, gives WrongConnection, whereas Unity gives WrongHost for a bad host
        /// ID.
        /// </summary>
        public static bool Send(int hostId, int connectionId, int channelId, byte[] buffer, int size, out byte error)
        {
            var data = new byte[size];
            Array.Copy(buffer, data, size);
            var sent = hostId >= 0 && hostId < senders.Count && senders[hostId](connectionId, data);
            error = (byte)(sent ? NetworkError.Ok : NetworkError.WrongConnection);
            return sent;
        }
    }
}
