/*
 * Runs the room's network server. Start opens a UDP host and a WebSocket host with three channels.
 * Update then drains the transport's event queue each frame and sends data messages to
 * ExecuteRequest, which switches on their first byte. A new connection starts as a listener that
 * only receives player-count pings, and a Join message turns it into a Player that gets a full
 * world snapshot. Most handlers rewrite the shared receive buffer in place and forward it, while
 * snapshots are packed into sendBuffer through CopyBuffer. MoveBuffer and MobBuffer keep one
 * 24-byte record per player or mob after a leading byte, and both arrays are resent whole in
 * answer to each move message. A disconnected player is kept for 60 seconds, so a Reconnect can
 * reattach it to the new connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Room.World_.Mobs_;
using Room.World_.Environment_;
using Room.World_.Building_;

namespace Room
{
    /// <summary>
    /// A MonoBehaviour whose Start must run before any static send or spawn helper is used, because
    /// the hosts, channel IDs and Instance are only set there.
    /// </summary>
    public class Server : MonoBehaviour
    {
        #region Network
        /// <summary>
        /// Set in Start. The Join and Reconnect handlers use it to stop the disconnect coroutines
        /// that this component started.
        /// </summary>
        public static Server Instance { get; private set; }
        /// <summary>
        /// Host ID returned by AddHost for the UDP socket. Players and listeners store the host ID
        /// they arrived on, so replies go out through the same socket.
        /// </summary>
        public static int Host { get; private set; }
        public static int WebHost { get; private set; }

        /// <summary>
        /// Channel IDs are -1 until Start adds them to the connection config. The reliable channel
        /// carries single events, the reliable fragmented channel carries snapshots, and the
        /// unreliable fragmented channel carries the move and mob arrays.
        /// </summary>
        public static int ReliableChannel { get; private set; } = -1;
        public static int ReliableFragmentedChannel { get; private set; } = -1;
        public static int UnReliableFragmentedChannel { get; private set; } = -1;

        /// <summary>
        /// Join accepts a new player only while Players.Count is below this. The value is also sent
        /// in every 9-byte ping after the current count.
        /// </summary>
        static int MaxPlayerCount => 100;

        /// <summary>
        /// Connections that are open but not yet playing. Join and Reconnect remove the entry for
        /// their connection, and a listener disconnect removes it directly.
        /// </summary>
        public static List<Listener> Listeners = new List<Listener>();
        /// <summary>
        /// Keyed by player ID. Every broadcast loop sends to each value here, so a player gets no
        /// broadcasts until Join adds it after its snapshot has been sent.
        /// </summary>
        public static Dictionary<int, Player> Players = new Dictionary<int, Player>();
        /// <summary>
        /// Holds the pending 60-second removal for each disconnected player ID. Reconnect and Join
        /// look up an entry here to cancel that removal.
        /// </summary>
        public static Dictionary<int, Coroutine> DisconnectCoroutines = new Dictionary<int, Coroutine>();
        public static Dictionary<int, Clan> Clans = new Dictionary<int, Clan>();

        /// <summary>
        /// Layout is one leading byte followed by 24-byte records that start with an int ID. Record
        /// k begins at 1 + 24k, so three players give a 73-byte array. Adding or removing a record
        /// allocates a new array rather than resizing this one.
        /// </summary>
        public static byte[] MoveBuffer = new byte[1];
        /// <summary>
        /// Same layout as MoveBuffer but with one record per mob: ID, position x and y, z rotation,
        /// and velocity x and y, each 4 bytes.
        /// </summary>
        public static byte[] MobBuffer = new byte[1];

        /// <summary>
        /// Receive buffer that Update and ExecuteRequest share. Handlers also write their outgoing
        /// bytes into it, so its contents are only valid until the next Receive or internal Send
        /// helper call.
        /// </summary>
        static byte[] buffer = new byte[65535];
        /// <summary>
        /// Outgoing scratch buffer for snapshots, pings and spawn messages. Each writer starts
        /// again at offset 0 and passes an explicit byte count to Send.
        /// </summary>
        static byte[] sendBuffer = new byte[65535];

        /// <summary>
        /// Update does nothing until Start has set up the transport and the world.
        /// </summary>
        public static bool IsInitialized { get; private set; } = false;

        void Start()
        {
            Instance = this;

            // Makes number formatting and parsing on this thread use the invariant culture rather
            // than the machine's locale.
            System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;


            // The transport has to be initialised before the connection config and hosts are
            // created.
            NetworkTransport.Init(new GlobalConfig());
            var connectionConfig = new ConnectionConfig
            {
                FragmentSize = 900,
            };
            // AddChannel returns the channel index, and that index is stored for every later Send
            // call. The order of these three calls fixes the indices the clients must match.
            ReliableChannel = connectionConfig.AddChannel(QosType.Reliable);
            ReliableFragmentedChannel = connectionConfig.AddChannel(QosType.ReliableFragmented);
            UnReliableFragmentedChannel = connectionConfig.AddChannel(QosType.UnreliableFragmented);

            // Both receive-buffer limits are set on the same config, so one topology serves the
            // UDP host and the WebSocket host.
            connectionConfig.WebSocketReceiveBufferMaxSize = 45000;
            connectionConfig.UdpSocketReceiveBufferMaxSize = 45000;
            connectionConfig.SSLCertFilePath = @"certificate.crt";
            connectionConfig.SSLCAFilePath = @"ca_bundle.crt";
            connectionConfig.SSLPrivateKeyFilePath = @"private.key";
            // Allows up to 1000 connections per host, so listeners can far outnumber the
            // 100-player limit.
            var topology = new HostTopology(connectionConfig, 1000);

            // Both hosts bind on all interfaces, one port apart, and use the same topology.
            Host = NetworkTransport.AddHost(topology, 8567, "0.0.0.0");
            WebHost = NetworkTransport.AddWebsocketHost(topology, 8568, "0.0.0.0");

            // Reference point for the 720-second timer value sent in snapshots.
            StartTime = DateTime.Now;

            // Fixes the leading byte of each array. Every resize copies index 0 across, so this
            // byte survives later changes and is sent as the first byte of the array.
            MoveBuffer[0] = 4;
            MobBuffer[0] = 24;

            // The world is set up before IsInitialized is set, so Update cannot dispatch a request
            // that touches World collections that are not ready yet.
            World_.World.Init();


            IsInitialized = true;
        }

        /// <summary>
        /// Calls Receive repeatedly until it reports Nothing, so all queued events are handled in
        /// one frame. A listener disconnect returns from the whole method, and any later events
        /// then wait for the next frame.
        /// </summary>
        void Update()
        {
            if (!IsInitialized)
                return;
            
            NetworkEventType recData;
            do
            {

                // Each message overwrites the shared buffer from index 0. Its first byte selects
                // the handler.
                recData = NetworkTransport.Receive(out int recHostId, out int connectionId, out int channelId, buffer, buffer.Length, out int receivedSize, out byte error);

                switch (recData)
                {
                    case NetworkEventType.Nothing:
                        break;
                    case NetworkEventType.DataEvent:
                        // Ping messages are read and dropped without a reply.
                        if (buffer[0] != (byte)ReceiveMessageType.Ping)
                        {
                            // Every other type is logged before dispatch, except MovePlayer and
                            // PlayerAnimation.
                            if (buffer[0] != (byte)ReceiveMessageType.MovePlayer && buffer[0] != (byte)ReceiveMessageType.PlayerAnimation)
                                Debug.Log($"Data: {(ReceiveMessageType)buffer[0]}");

                            ExecuteRequest((ReceiveMessageType)buffer[0], recHostId, connectionId);
                        }
                        break;
                    case NetworkEventType.ConnectEvent:
                        Debug.Log("Listener Connected");

                        // Every new connection is a listener at first, whether or not it later
                        // joins as a player.
                        Listeners.Add(new Listener(recHostId, connectionId));
                        // Ping layout is 9 bytes: type byte, current player count as an int, then
                        // MaxPlayerCount as an int.
                        int offset = 0;
                        sendBuffer[offset++] = (byte)SendMessageType.Ping;
                        offset = CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, offset);
                        offset = CopyBuffer(BitConverter.GetBytes(MaxPlayerCount), sendBuffer, offset);
                        Send(sendBuffer, 9, recHostId, connectionId, ReliableChannel);
                        break;
                    case NetworkEventType.DisconnectEvent:
                        // A connection is either a listener or a player. Once a listener entry
                        // matches, the player scan is not needed, so the method returns.
                        for (int i = 0; i < Listeners.Count; i++)
                        {
                            if (Listeners[i].Host == recHostId && Listeners[i].Connection == connectionId)
                            {
                                Debug.Log("Listener Disconnected");
                                Listeners.RemoveAt(i);
                                return;
                            }
                        }

                        foreach (var player in Players.Values)
                        {
                            // A player is not removed right away. Its removal is scheduled so that
                            // a Reconnect within the delay can reattach it.
                            if (player.UsesConnection(recHostId, connectionId))
                            {
                                Debug.Log("Player Disconnected");
                                // The indexer overwrites any earlier coroutine handle stored for
                                // the same player ID.
                                DisconnectCoroutines[player.ID] = StartCoroutine(DisconnectCoroutine(player));
                                break;
                            }
                        }
                        break;
                }
            }
            while (recData != NetworkEventType.Nothing);
        }

        /// <summary>
        /// After 60 seconds, removes the player, its character object and its clan link. It then
        /// removes the player's MoveBuffer record, tells remaining players, and sends listeners the
        /// new count. Join repeats the same steps when a connection that already owns a player
        /// joins again.
        /// </summary>
        IEnumerator DisconnectCoroutine(Player player)
        {
            yield return new WaitForSeconds(60f);

            DisconnectCoroutines.Remove(player.ID);

            Players.Remove(player.ID);
            Destroy(player.Character.gameObject);
            // If the departing player owns its clan, the whole clan is dropped from Clans. If it
            // is only a member, it is just taken out of the member list.
            if (player.Clan != null)
            {
                if (player.Clan.Owner == player)
                {
                    Clans.Remove(player.Clan.ID);
                }
                else
                {
                    player.Clan.Members.Remove(player);
                }
            }
            
            // Disconnect notice is 5 bytes: type byte then player ID.
            sendBuffer[0] = (byte)SendMessageType.PlayerDisconnect;
            CopyBuffer(BitConverter.GetBytes(player.ID), sendBuffer, 1);

            var lastMoveBuffer = MoveBuffer;
            // The player is already gone from Players, so the old array holds Players.Count + 1
            // records. With 2 remaining players the old array is 73 bytes, the loop tests offsets
            // 1, 25 and 49, and the new array is 49 bytes.
            MoveBuffer = new byte[MoveBuffer.Length - 24];
            for (int i = 1; i < (Players.Count + 1) * 24 + 1; i += 24)
            {
                if (BitConverter.ToInt32(lastMoveBuffer, i) == player.ID)
                {
                    // Keeps everything before the matching record, then moves everything after it
                    // down by 24. A match at offset 25 copies bytes 0 to 24, then bytes 49 to 72
                    // to offset 25.
                    CopyBuffer(lastMoveBuffer, MoveBuffer, 0, 0, i);
                    CopyBuffer(lastMoveBuffer, MoveBuffer, i, i + 24, lastMoveBuffer.Length);
                    break;
                }
            }

            foreach (var p in Players.Values)
                Send(sendBuffer, 5, p.Host, p.Connection, ReliableChannel);

            // Listeners get the reduced player count only after the remaining players have been
            // told of the disconnect.
            int offset = 0;
            sendBuffer[offset++] = (byte)SendMessageType.Ping;
            offset = CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(MaxPlayerCount), sendBuffer, offset);

            for (int i = 0; i < Listeners.Count; i++)
            {
                Send(sendBuffer, 9, Listeners[i].Host, Listeners[i].Connection, ReliableChannel);
            }
        }
        #endregion
        #region Network Data

        /// <summary>
        /// Copies fromBuffer[fromStart..fromEnd) into toBuffer starting at index, and returns the
        /// index just past the last byte written. This lets callers chain writes. For example,
        /// copying 4 bytes at index 1 returns 5. A fromEnd of -1 means the end of fromBuffer, and a
        /// range with fromEnd not above fromStart copies nothing.
        /// </summary>
        public static int CopyBuffer(byte[] fromBuffer, byte[] toBuffer, int index, int fromStart = 0, int fromEnd = -1)
        {
            if (fromEnd == -1) fromEnd = fromBuffer.Length;
            for (int i = fromStart; i < fromEnd; i++)
                toBuffer[i + index - fromStart] = fromBuffer[i];
            return index + fromEnd - fromStart;
        }

        /// <summary>
        /// Set once in Start. Snapshots send the seconds elapsed since then, modulo 720.
        /// </summary>
        public static DateTime StartTime;

        /// <summary>
        /// Handles the message already in the shared buffer. host and connection identify the
        /// sender, and handlers that check UsesConnection act only if the sender owns the player ID
        /// in the message. Internal callers pass 0 and 0 and use only the MobAnimation and
        /// PlayerDamage branches, which do not check the sender.
        /// </summary>
        public static void ExecuteRequest(ReceiveMessageType msgType, int host, int connection)
        {
            switch (msgType)
            {
                case ReceiveMessageType.MovePlayer:
                {
                    // Message layout: player ID at 1, position x and y at 5 and 9, and velocity x
                    // and y at 17 and 21.
                    var id = BitConverter.ToInt32(buffer, 1);
                    if (Players.TryGetValue(id, out var player) && player.UsesConnection(host, connection))
                    {
                        player.Character.Transform.position = new Vector2(BitConverter.ToSingle(buffer, 5), BitConverter.ToSingle(buffer, 9));
                        player.Character.Rigidbody.velocity = new Vector2(BitConverter.ToSingle(buffer, 17), BitConverter.ToSingle(buffer, 21));

                        // Players.Count * 24 + 1 is the end of the last player record, so the loop
                        // tests each record's leading ID.
                        for (int i = 1; i < Players.Count * 24 + 1; i += 24)
                        {
                            if (BitConverter.ToInt32(MoveBuffer, i) == player.ID)
                            {
                                // Copies message bytes 5 to 24 (20 bytes) into the record after
                                // its ID. For a record at offset 25, the new data goes to 29
                                // through 48.
                                CopyBuffer(buffer, MoveBuffer, i + 4, 5, 25);
                                break;
                            }
                        }

                        player.HasConnection = true;
                        player.MovesCount++;
                        // TimeSpan.Milliseconds is the 0-999 millisecond part of the interval, so
                        // an interval of 1.25 seconds adds 250.
                        player.AllPing += (DateTime.Now - Players[id].lastMoveTime).Milliseconds;
                        player.lastMoveTime = DateTime.Now;

                        // The mover's reply is the whole state of every player and mob. Other
                        // players get these arrays only when they send their own move or
                        // NoMovePlayer message.
                        player.Send(Server.UnReliableFragmentedChannel, MoveBuffer, MoveBuffer.Length);
                        player.Send(Server.UnReliableFragmentedChannel, MobBuffer, MobBuffer.Length);

                        return;
                    }
                    break;
                }
                case ReceiveMessageType.NoMovePlayer:
                    var id2 = BitConverter.ToInt32(buffer, 1);
                    // Sends the same two arrays as a move without changing any state. The sender's
                    // connection is not checked.
                    if (Players.TryGetValue(id2, out var player2))
                    {

                        player2.Send(Server.UnReliableFragmentedChannel, MoveBuffer, MoveBuffer.Length);
                        player2.Send(Server.UnReliableFragmentedChannel, MobBuffer, MobBuffer.Length);

                        return;
                    }
                    break;
                case ReceiveMessageType.Join:

                    // The joining connection stops being a listener, so it no longer receives
                    // player-count pings.
                    for (int i = 0; i < Listeners.Count; i++)
                    {
                        if (Listeners[i].Host == host && Listeners[i].Connection == connection)
                        {
                            Listeners.RemoveAt(i);
                            break;
                        }
                    }

                    // If this connection already owns a player, that player is removed through the
                    // same steps as the disconnect coroutine. Its pending coroutine is cancelled
                    // first. The removal is captured in a delegate and run after the foreach, so
                    // Players is not changed while it is being enumerated.
                    Action onFind = null;
                    foreach (var p in Players.Values)
                    {
                        if (p.UsesConnection(host, connection))
                        {
                            onFind = () =>
                            {
                                if (DisconnectCoroutines.TryGetValue(p.ID, out var c))
                                {
                                    Instance.StopCoroutine(c);
                                    DisconnectCoroutines.Remove(p.ID);
                                }

                                Players.Remove(p.ID);
                                Destroy(p.Character.gameObject);
                                if (p.Clan != null)
                                {
                                    if (p.Clan.Owner == p)
                                    {
                                        Clans.Remove(p.Clan.ID);
                                    }
                                    else
                                    {
                                        p.Clan.Members.Remove(p);
                                    }
                                }

                                sendBuffer[0] = (byte)SendMessageType.PlayerDisconnect;
                                CopyBuffer(BitConverter.GetBytes(p.ID), sendBuffer, 1);

                                var lastMoveBuffer = MoveBuffer;
                                MoveBuffer = new byte[MoveBuffer.Length - 24];
                                // This bound also counts the player that was just removed, as in
                                // the disconnect coroutine.
                                for (int i = 1; i < (Players.Count + 1) * 24 + 1; i += 24)
                                {
                                    if (BitConverter.ToInt32(lastMoveBuffer, i) == p.ID)
                                    {
                                        CopyBuffer(lastMoveBuffer, MoveBuffer, 0, 0, i);
                                        CopyBuffer(lastMoveBuffer, MoveBuffer, i, i + 24, lastMoveBuffer.Length);
                                        break;
                                    }
                                }

                                foreach (var other in Players.Values)
                                    Send(sendBuffer, 5, other.Host, other.Connection, ReliableChannel);

                                int offset = 0;
                                sendBuffer[offset++] = (byte)SendMessageType.Ping;
                                offset = CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, offset);
                                offset = CopyBuffer(BitConverter.GetBytes(MaxPlayerCount), sendBuffer, offset);

                                for (int i = 0; i < Listeners.Count; i++)
                                {
                                    Send(sendBuffer, 9, Listeners[i].Host, Listeners[i].Connection, ReliableChannel);
                                }
                            };
                        }
                    }
                    onFind?.Invoke();



                    // A full room replies with ConnectFail and reason byte 0. A failed Reconnect
                    // uses reason byte 1.
                    if (Players.Count < MaxPlayerCount)
                    {
                        // Join layout: a 64-bit value at 1, nickname byte length at 9, UTF-8
                        // nickname at 13, and skin ID right after the nickname. A 5-byte nickname
                        // puts the skin ID at 18.
                        var rid = BitConverter.ToInt64(buffer, 1);

                        var nickSize = BitConverter.ToInt32(buffer, 9);
                        var nick = System.Text.Encoding.UTF8.GetString(buffer, 13, nickSize);

                        var skinID = BitConverter.ToInt32(buffer, 13 + nickSize);

                        Debug.Log($"{nick} joined room");

                        var player = new Player(connection, host, rid, nick, skinID);
                        // The total snapshot length is computed before any bytes are written. Each
                        // building takes 24 bytes (six 4-byte fields) plus a 4-byte count per
                        // player.
                        int nicknamesSize = 0;
                        int buildingsSize = 0;
                        foreach (var p in Players.Values)
                        {
                            nicknamesSize += System.Text.Encoding.UTF8.GetBytes(p.Nickname).Length;
                            buildingsSize += 4 + 24 * p.Buildings.Count;
                        }

                        // Starts at 4 for the clan count. Each clan then adds its name bytes, 4
                        // per member, and 16 for the ID, name length, owner ID and member count.
                        int clansSize = 4;
                        foreach (var clan in Clans.Values)
                        {
                            clansSize += System.Text.Encoding.UTF8.GetBytes(clan.Name).Length + 4 * clan.Members.Count + 16;
                        }

                        int size = 4 + 25 + Players.Count * (40 + CharacterAbilities.DataSize) + nicknamesSize + World_.World.BufferSize + buildingsSize + clansSize;

                        // Snapshot header: Join type byte, the new player's ID, and the number of
                        // existing players. The new player is not yet in Players, so it is not in
                        // this list.
                        int offset = 0;
                        sendBuffer[offset++] = (byte)ReceiveMessageType.Join;
                        offset = CopyBuffer(BitConverter.GetBytes(player.ID), sendBuffer, offset);
                        offset = CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, offset);

                        var nickBytes = System.Text.Encoding.UTF8.GetBytes(player.Nickname);
                        // PlayerConnect announcement for existing players. The 29 fixed bytes hold
                        // the type byte and the fixed-width fields around the nickname.
                        byte[] pBuf = new byte[nickBytes.Length + 29];
                        int pOffset = 0;
                        pBuf[pOffset++] = (byte)SendMessageType.PlayerConnect;
                        pOffset = CopyBuffer(BitConverter.GetBytes(player.ID), pBuf, pOffset);
                        pOffset = CopyBuffer(BitConverter.GetBytes(player.AccountID), pBuf, pOffset);
                        pOffset = CopyBuffer(BitConverter.GetBytes(nickBytes.Length), pBuf, pOffset);
                        pOffset = CopyBuffer(nickBytes, pBuf, pOffset);
                        pOffset = CopyBuffer(BitConverter.GetBytes(skinID), pBuf, pOffset);
                        pOffset = CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.x), pBuf, pOffset);
                        pOffset = CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.y), pBuf, pOffset);

                        // One pass writes each existing player's snapshot record, including
                        // abilities and buildings, and sends that player the announcement of the
                        // newcomer.
                        foreach (var p in Players.Values)
                        {
                            byte[] nick2 = System.Text.Encoding.UTF8.GetBytes(p.Nickname);
                            offset = CopyBuffer(BitConverter.GetBytes(p.ID), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(p.AccountID), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(nick2.Length), sendBuffer, offset);
                            offset = CopyBuffer(nick2, sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(p.Character.Health), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(p.SkinID), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(p.Rating), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(p.Character.Transform.position.x), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(p.Character.Transform.position.y), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(p.Character.ToolID), sendBuffer, offset);
                            offset = CopyBuffer(p.Character.Abilities.Serialize(), sendBuffer, offset);

                            offset = CopyBuffer(BitConverter.GetBytes(p.Buildings.Count), sendBuffer, offset);
                            foreach (var b in p.Buildings.Values)
                            {
                                offset = CopyBuffer(BitConverter.GetBytes(b.ID), sendBuffer, offset);
                                offset = CopyBuffer(BitConverter.GetBytes(b.ResourceID), sendBuffer, offset);
                                offset = CopyBuffer(BitConverter.GetBytes(b.Health), sendBuffer, offset);
                                offset = CopyBuffer(BitConverter.GetBytes(b.Transform.position.x), sendBuffer, offset);
                                offset = CopyBuffer(BitConverter.GetBytes(b.Transform.position.y), sendBuffer, offset);
                                offset = CopyBuffer(BitConverter.GetBytes(b.Transform.eulerAngles.z), sendBuffer, offset);
                            }

                            Send(pBuf, pBuf.Length, p.Host, p.Connection, ReliableChannel);
                        }

                        // The newcomer's own spawn position follows the player list.
                        offset = CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.x), sendBuffer, offset);
                        offset = CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.y), sendBuffer, offset);

                        // Environment, mob and statue sections each begin with a count.
                        // Environment and mob entries use the same layout as their spawn messages.
                        offset = CopyBuffer(BitConverter.GetBytes(World_.World.Environment.Count), sendBuffer, offset);
                        foreach (var e in World_.World.Environment.Values)
                        {
                            offset = CopyBuffer(BitConverter.GetBytes(e.ID), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(e.ResourceID), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(e.Transform.localScale.x), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(e.Transform.position.x), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(e.Transform.position.y), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(e.Transform.eulerAngles.z), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(e.Health), sendBuffer, offset);
                        }
                        offset = CopyBuffer(BitConverter.GetBytes(World_.World.Mobs.Count), sendBuffer, offset);
                        foreach (var m in World_.World.Mobs.Values)
                        {
                            offset = CopyBuffer(BitConverter.GetBytes(m.ID), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(m.ResourceID), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(m.Transform.localScale.x), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(m.Transform.position.x), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(m.Transform.position.y), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(m.Transform.eulerAngles.z), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(m.Health), sendBuffer, offset);
                        }
                        offset = CopyBuffer(BitConverter.GetBytes(World_.World.Statues.Count), sendBuffer, offset);
                        foreach (var m in World_.World.Statues.Values)
                        {
                            offset = CopyBuffer(BitConverter.GetBytes(m.ID), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(m.ResourceID), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(m.transform.position.x), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(m.transform.position.y), sendBuffer, offset);
                        }

                        // Elapsed seconds wrap every 720: 1000 seconds after start sends 280.
                        offset = CopyBuffer(BitConverter.GetBytes((int)((DateTime.Now - StartTime).TotalSeconds) % (12 * 60)), sendBuffer, offset);

                        offset = CopyBuffer(BitConverter.GetBytes(Clans.Count), sendBuffer, offset);
                        foreach (var clan in Clans.Values)
                        {
                            var name = System.Text.Encoding.UTF8.GetBytes(clan.Name);
                            offset = CopyBuffer(BitConverter.GetBytes(clan.ID), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(name.Length), sendBuffer, offset);
                            offset = CopyBuffer(name, sendBuffer, offset);
                            // A clan with no owner is written with owner ID -1.
                            offset = CopyBuffer(BitConverter.GetBytes(clan.Owner?.ID ?? -1), sendBuffer, offset);
                            offset = CopyBuffer(BitConverter.GetBytes(clan.Members.Count), sendBuffer, offset);
                            for (int j = 0; j < clan.Members.Count; j++)
                            {
                                offset = CopyBuffer(BitConverter.GetBytes(clan.Members[j].ID), sendBuffer, offset);
                            }
                        }

                        // Sent with the precomputed size, not the final offset, on the fragmented
                        // reliable channel because the snapshot can exceed one fragment.
                        Send(sendBuffer, size, player.Host, player.Connection, ReliableFragmentedChannel);

                        // The player is added only after the snapshot and announcements are sent,
                        // so it gets neither its own record nor a PlayerConnect about itself.
                        Players.Add(player.ID, player);
                        var lastMoveBuffer = MoveBuffer;
                        MoveBuffer = new byte[MoveBuffer.Length + 24];
                        // Players.Count now includes the newcomer, so this offset is the end of
                        // the old records. With 2 old players the new record goes at 49 and the
                        // array grows from 49 to 73 bytes.
                        offset = (Players.Count - 1) * 24 + 1;
                        CopyBuffer(lastMoveBuffer, MoveBuffer, 0, 0, offset);
                        // Only the ID and position are written. The other 12 bytes of the record
                        // stay zero until the first move message fills them.
                        offset = CopyBuffer(BitConverter.GetBytes(player.ID), MoveBuffer, offset);
                        offset = CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.x), MoveBuffer, offset);
                        offset = CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.y), MoveBuffer, offset);
                        // Copies any old bytes past the first n records. When the old array holds
                        // exactly n records, this range is empty.
                        CopyBuffer(lastMoveBuffer, MoveBuffer, Players.Count * 24 + 1, (Players.Count - 1) * 24 + 1);

                        offset = 0;
                        sendBuffer[offset++] = (byte)SendMessageType.Ping;
                        offset = CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, offset);
                        offset = CopyBuffer(BitConverter.GetBytes(MaxPlayerCount), sendBuffer, offset);

                        for (int i = 0; i < Listeners.Count; i++)
                        {
                            Send(sendBuffer, 9, Listeners[i].Host, Listeners[i].Connection, ReliableChannel);
                        }

                        break;
                    }
                    else
                    {
                        var offset = 0;
                        sendBuffer[offset++] = (byte)SendMessageType.ConnectFail;
                        sendBuffer[offset++] = 0;
                        Send(sendBuffer, 2, host, connection, ReliableChannel);
                        break;
                    }
                case ReceiveMessageType.Reconnect:
                    // Only succeeds while the player's removal coroutine is pending, meaning
                    // within 60 seconds of its disconnect. After that the ID has no entry and the
                    // reply is ConnectFail with reason byte 1.
                    var id3 = BitConverter.ToInt32(buffer, 1);
                    if(DisconnectCoroutines.TryGetValue(id3, out var c3))
                    {
                        DisconnectCoroutines.Remove(id3);
                        Instance.StopCoroutine(c3);
                        var player3 = Players[id3];
                        // The player is rebound to the new connection, and the listener entry
                        // created when that connection opened is dropped.
                        player3.ChangeConnection(host, connection);
                        Listeners.RemoveAll(l => l.Host == host && l.Connection == connection);

                        SendReconnect(player3);
                        break;
                    }
                    else
                    {
                        var offset = 0;
                        sendBuffer[offset++] = (byte)SendMessageType.ConnectFail;
                        sendBuffer[offset++] = 1;
                        Send(sendBuffer, 2, host, connection, ReliableChannel);
                        break;
                    }
                case ReceiveMessageType.PlayerAnimation:
                    // Animation messages are forwarded to all players by changing only the type
                    // byte. The first 6 bytes go out for players and 9 for mobs, with no sender
                    // check.
                    buffer[0] = (byte)SendMessageType.PlayerAnimation;
                    foreach (var p in Players.Values)
                        Send(buffer, 6, p.Host, p.Connection, ReliableChannel);
                    break;
                case ReceiveMessageType.MobAnimation:
                    buffer[0] = (byte)SendMessageType.MobAnimation;
                    foreach (var p in Players.Values)
                        Send(buffer, 9, p.Host, p.Connection, ReliableChannel);
                    break;
                case ReceiveMessageType.PlayerTool:
                    buffer[0] = (byte)SendMessageType.PlayerTool;
                    var id4 = BitConverter.ToInt32(buffer, 1);
                    // Stores the tool ID at 5 on the server-side character before forwarding, so
                    // later snapshots include it.
                    if (Players.TryGetValue(id4, out var player4) && player4.UsesConnection(host, connection))
                    {
                        var toolID = BitConverter.ToInt32(buffer, 5);
                        player4.Character.ToolID = toolID;
                        foreach (var p in Players.Values)
                            Send(buffer, 9, p.Host, p.Connection, ReliableChannel);
                    }
                    break;
                case ReceiveMessageType.CreateBullet:
                    // Bullet messages are forwarded as their first 21 bytes, with only the type
                    // byte changed.
                    buffer[0] = (byte)SendMessageType.CreateBullet;
                    foreach (var p in Players.Values)
                        Send(buffer, 21, p.Host, p.Connection, ReliableChannel);
                    break;
                case ReceiveMessageType.EnvironmentDamage:

                    // Layout: object ID at 1 and damage at 5. The damage field is overwritten with
                    // the remaining health before the first 21 bytes are forwarded.
                    var id5 = BitConverter.ToInt32(buffer, 1);
                    if (World_.World.Environment.TryGetValue(id5, out var env5))
                    {
                        var damage = BitConverter.ToInt32(buffer, 5);
                        env5.Health -= damage;
                        CopyBuffer(BitConverter.GetBytes(env5.Health), buffer, 5);

                        int size = 21;
                        if (env5.Health <= 0)
                        {
                            Debug.Log($"Environment Destroy {{ID:{id5}}}");

                            // A destroyed object adds its loot count at 21 and then 5 bytes per
                            // item (type byte plus int count) from 25. Two items give a message of
                            // 21 + 10 + 4 = 35 bytes.
                            size = 21 + env5.Loot.Length * 5 + 4;

                            CopyBuffer(BitConverter.GetBytes(env5.Loot.Length), buffer, 21);
                            int offset2 = 25;
                            for (int i = 0; i < env5.Loot.Length; i++)
                            {
                                buffer[offset2++] = (byte)env5.Loot[i].Type;
                                offset2 = CopyBuffer(BitConverter.GetBytes(env5.Loot[i].Count), buffer, offset2);
                            }

                            World_.World.Environment.Remove(id5);
                            // A replacement of the same resource is spawned right away, and its
                            // own spawn message goes out before this damage broadcast.
                            SpawnEnvironment(NetworkResources.Environment[env5.ResourceID]);
                            Destroy(env5.gameObject);
                        }

                        buffer[0] = (byte)SendMessageType.EnvironmentDamage;

                        foreach (var p in Players.Values)
                            Send(buffer, size, p.Host, p.Connection, ReliableChannel);
                    }
                    break;
                case ReceiveMessageType.MobDamage:
                    var id6 = BitConverter.ToInt32(buffer, 1);
                    if (World_.World.Mobs.TryGetValue(id6, out var mob6))
                    {
                        var damage = BitConverter.ToInt32(buffer, 5);
                        mob6.Health -= damage;
                        CopyBuffer(BitConverter.GetBytes(mob6.Health), buffer, 5);

                        // The int at 21 is the attacking player's ID. A negative value means no
                        // player target is passed to OnDead or OnHit.
                        var targetID = BitConverter.ToInt32(buffer, 21);
                        IHealth target = targetID >= 0 ? Players[targetID].Character : null;

                        int size = 25;
                        int offset2 = 0;
                        if (mob6.Health <= 0)
                        {
                            Debug.Log($"Mob Destroy {{ID:{id6}}}");

                            // Loot count goes at 25 and items from 29, so two items give 39 bytes.
                            size = 25 + mob6.Loot.Length * 5 + 4;

                            CopyBuffer(BitConverter.GetBytes(mob6.Loot.Length), buffer, 25);
                            offset2 = 29;
                            for (int i = 0; i < mob6.Loot.Length; i++)
                            {
                                buffer[offset2++] = (byte)mob6.Loot[i].Type;
                                offset2 = CopyBuffer(BitConverter.GetBytes(mob6.Loot[i].Count), buffer, offset2);
                            }

                            World_.World.Mobs.Remove(id6);

                            offset2 = 0;
                            // Rebuilds MobBuffer without the dead mob's 24-byte record, keeping
                            // the leading byte and the order of the other records.
                            var newMobBuffer = new byte[MobBuffer.Length - 24];
                            newMobBuffer[offset2++] = MobBuffer[0];
                            for (int i = 1; i < MobBuffer.Length; i += 24)
                            {
                                if (BitConverter.ToInt32(MobBuffer, i) != id6)
                                {
                                    for (int j = 0; j < 24; j++)
                                        newMobBuffer[offset2++] = MobBuffer[i + j];
                                }
                            }
                            MobBuffer = newMobBuffer;

                            Destroy(mob6.gameObject);
                        }

                        buffer[0] = (byte)SendMessageType.MobDamage;

                        foreach (var p in Players.Values)
                            Send(buffer, size, p.Host, p.Connection, ReliableChannel);

                        // Clients get the damage broadcast before the mob's death or hit handlers
                        // run.
                        if (mob6.Health <= 0)
                        {
                            mob6.OnDead(target);
                        }
                        else
                        {
                            // Knockback uses the position at 9 and 13 and the force at 17 from the
                            // same message.
                            Vector2 pos = Vector2.zero;
                            pos.x = BitConverter.ToSingle(buffer, 9);
                            pos.y = BitConverter.ToSingle(buffer, 13);
                            var knockBackForce = BitConverter.ToSingle(buffer, 17);
                            mob6.AddKnockback(pos, knockBackForce);
                            mob6.OnHit(target);
                        }
                    }
                    break;
                case ReceiveMessageType.PlayerDamage:
                    buffer[0] = (byte)SendMessageType.PlayerDamage;
                    var id7 = BitConverter.ToInt32(buffer, 1);
                    if (Players.TryGetValue(id7, out var player7))
                    {
                        // Damage to a character whose health is already zero or less is ignored
                        // and not forwarded.
                        if (player7.Character.Health <= 0)
                            break;

                        var damage = BitConverter.ToInt32(buffer, 5);
                        player7.Character.Health -= damage;
                        // On death the character is hidden, the victim's rating is reset to 0, and
                        // the attacker ID at 21 gains one rating point. Server-made damage uses -1
                        // there, so no player gains.
                        if (player7.Character.Health <= 0)
                        {
                            player7.Character.gameObject.SetActive(false);
                            player7.Rating = 0;
                            var attackerID = BitConverter.ToInt32(buffer, 21);
                            if (attackerID >= 0 && Players.TryGetValue(attackerID, out var attacker))
                            {
                                attacker.Rating += 1;
                            }
                        }
                        CopyBuffer(BitConverter.GetBytes(player7.Character.Health), buffer, 5);

                        foreach (var p in Players.Values)
                            Send(buffer, 25, p.Host, p.Connection, ReliableChannel);
                    }
                    break;
                case ReceiveMessageType.ChatMessage:
                    buffer[0] = (byte)SendMessageType.ChatMessage;
                    // The int at 5 is the text length. The forwarded size adds the type byte, the
                    // field at 1 and the length field, so 12 bytes of text send 21 bytes.
                    var size2 = BitConverter.ToInt32(buffer, 5) + 4 + 4 + 1;
                    foreach (var p in Players.Values)
                        Send(buffer, size2, p.Host, p.Connection, ReliableChannel);
                    break;
                case ReceiveMessageType.BuildingDamage:
                    var id8 = BitConverter.ToInt32(buffer, 1);
                    // Layout: owner player ID at 1, building ID at 5, damage at 9. The damage
                    // field is overwritten with the remaining health before forwarding.
                    if (Players.TryGetValue(id8, out var player8))
                    {
                        var buildID = BitConverter.ToInt32(buffer, 5);
                        var damage = BitConverter.ToInt32(buffer, 9);
                        if (player8.Buildings.TryGetValue(buildID, out var b8))
                        {
                            b8.Health -= damage;
                            CopyBuffer(BitConverter.GetBytes(b8.Health), buffer, 9);

                            var size3 = 25;
                            if (b8.Health <= 0)
                            {
                                // The loot count goes at 25 and items follow, so two items give 29
                                // + 10 = 39 bytes. The owner's count for that building kind is
                                // reduced, which makes room under its limit again.
                                size3 = 29 + 5 * b8.Loot.Length;
                                int offset2 = 25;
                                offset2 = CopyBuffer(BitConverter.GetBytes(b8.Loot.Length), buffer, offset2);
                                for (int i = 0; i < b8.Loot.Length; i++)
                                {
                                    buffer[offset2++] = (byte)b8.Loot[i].Type;
                                    offset2 = CopyBuffer(BitConverter.GetBytes(b8.Loot[i].Count), buffer, offset2);
                                }

                                player8.Buildings.Remove(buildID);
                                player8.BuildingsCounts[b8.BuildingID]--;
                                Destroy(b8.gameObject);
                            }

                            buffer[0] = (byte)SendMessageType.BuildingDamage;
                            foreach (var p in Players.Values)
                                Send(buffer, size3, p.Host, p.Connection, ReliableChannel);
                        }
                    }
                    break;
                case ReceiveMessageType.PlayerHeal:
                    buffer[0] = (byte)SendMessageType.PlayerHeal;
                    var id9 = BitConverter.ToInt32(buffer, 1);
                    if (Players.TryGetValue(id9, out var player9) && player9.UsesConnection(host, connection))
                    {
                        var heal = BitConverter.ToInt32(buffer, 5);
                        player9.Character.Health += heal;
                        CopyBuffer(BitConverter.GetBytes(Players[id9].Character.Health), buffer, 5);
                        foreach (var p in Players.Values)
                            Send(buffer, 9, p.Host, p.Connection, ReliableChannel);
                    }
                    break;
                case ReceiveMessageType.CreateBuilding:
                    buffer[0] = (byte)SendMessageType.CreateBuilding;
                    var id10 = BitConverter.ToInt32(buffer, 1);
                    if (Players.TryGetValue(id10, out var player10) && player10.UsesConnection(host, connection))
                    {
                        var build = BitConverter.ToInt32(buffer, 5);
                        if (build < NetworkResources.Buildings.Length)
                        {
                            // An owner already at its limit for this building kind gets no reply
                            // and nothing is created.
                            if (player10.BuildingsCounts[NetworkResources.Buildings[build].BuildingID] >= player10.BuildingsMaxCounts[NetworkResources.Buildings[build].BuildingID])
                                return;

                            Vector2 pos;
                            pos.x = BitConverter.ToSingle(buffer, 9);
                            pos.y = BitConverter.ToSingle(buffer, 13);
                            var rot = BitConverter.ToSingle(buffer, 17);
                            // The new building's ID is written at 21, then the first 25 bytes are
                            // broadcast. The position at 9 and 13 and rotation at 17 are passed on
                            // unchanged.
                            var building = Instantiate(NetworkResources.Buildings[build]);
                            player10.BuildingsCounts[building.BuildingID]++;
                            building.Init(pos, rot);
                            CopyBuffer(BitConverter.GetBytes(building.ID), buffer, 21);
                            Players[id10].Buildings.Add(building.ID, building);

                            foreach (var p in Players.Values)
                                Send(buffer, 25, p.Host, p.Connection, ReliableChannel);
                        }
                    }
                    break;
                case ReceiveMessageType.PlayerRespawn:
                    var id11 = BitConverter.ToInt32(buffer, 1);
                    if (Players.TryGetValue(id11, out var player11) && player11.UsesConnection(host, connection))
                    {
                        player11.Character.gameObject.SetActive(true);
                        // Health is reset from the skin's table entry. The respawn position is
                        // written into the message at 5 and 9, and into the player's MoveBuffer
                        // record right after its ID, so the next move reply matches.
                        player11.Character.Init(id11, NetworkResources.SkinHealths[player11.SkinID]);

                        buffer[0] = (byte)SendMessageType.PlayerRespawn;
                        CopyBuffer(BitConverter.GetBytes(Players[id11].Character.Transform.position.x), buffer, 5);
                        CopyBuffer(BitConverter.GetBytes(Players[id11].Character.Transform.position.y), buffer, 9);

                        for (int i = 1; i < MoveBuffer.Length + 1; i += 24)
                        {
                            if (BitConverter.ToInt32(MoveBuffer, i) == player11.ID)
                            {
                                CopyBuffer(BitConverter.GetBytes(Players[id11].Character.Transform.position.x), MoveBuffer, i + 4);
                                CopyBuffer(BitConverter.GetBytes(Players[id11].Character.Transform.position.y), MoveBuffer, i + 8);
                                break;
                            }
                        }

                        foreach (var p in Players.Values)
                            Send(buffer, 13, p.Host, p.Connection, ReliableChannel);
                    }
                    break;
                case ReceiveMessageType.AcceptClan:
                    var id12 = BitConverter.ToInt32(buffer, 1);
                    if (Players.TryGetValue(id12, out var player12))
                    {
                        var clanID = BitConverter.ToInt32(buffer, 5);
                        // Only the clan owner's connection can accept a player. The player ID at 1
                        // and clan ID at 5 are forwarded as 9 bytes.
                        if (Clans.TryGetValue(clanID, out var clan) && clan.Owner.UsesConnection(host, connection))
                        {
                            clan.Members.Add(player12);
                            player12.Clan = clan;

                            Debug.Log($"Accept Clan {{Player:{player12.Nickname}}} {{Clan {clan.Name}}}");

                            buffer[0] = (byte)SendMessageType.AcceptClan;
                            foreach (var p in Players.Values)
                                Send(buffer, 9, p.Host, p.Connection, ReliableChannel);
                        }
                    }
                    break;
                case ReceiveMessageType.JoinClan:
                    var id13 = BitConverter.ToInt32(buffer, 1);
                    if (Players.TryGetValue(id13, out var player13) && player13.UsesConnection(host, connection))
                    {
                        var clanID = BitConverter.ToInt32(buffer, 5);
                        // A join request goes only to the clan owner as 5 bytes, and no state
                        // changes until the owner sends AcceptClan.
                        if (Clans.TryGetValue(clanID, out var clan))
                        {
                            Debug.Log($"Join Clan {{Player:{player13.Nickname}}} {{Clan {Clans[clanID].Name}}}");
                            buffer[0] = (byte)SendMessageType.JoinClan;
                            Send(buffer, 5, clan.Owner.Host, clan.Owner.Connection, ReliableChannel);
                        }
                    }
                    break;
                case ReceiveMessageType.LeaveClan:
                    var id14 = BitConverter.ToInt32(buffer, 1);
                    if (Players.TryGetValue(id14, out var player14) && player14.UsesConnection(host, connection))
                    {
                        // The player's clan must be set here, because its member list is read
                        // without a null check.
                        player14.Clan.Members.Remove(player14);
                        player14.Clan = null;

                        buffer[0] = (byte)SendMessageType.LeaveClan;
                        foreach (var p in Players.Values)
                            Send(buffer, 5, p.Host, p.Connection, ReliableChannel);
                    }
                    break;
                case ReceiveMessageType.CreateClan:
                {
                    var id15 = BitConverter.ToInt32(buffer, 1);
                    var size4 = BitConverter.ToInt32(buffer, 5);
                    // Layout: creator ID at 1, name length at 5, UTF-8 name from 9. The new clan
                    // ID is added right after the name, so a 6-byte name is broadcast as 19 bytes.
                    var name = System.Text.Encoding.UTF8.GetString(buffer, 9, size4);
                    if (Players.TryGetValue(id15, out var player15) && player15.UsesConnection(host, connection))
                    {
                        var clan = new Clan(name, player15);

                        Clans.Add(clan.ID, clan);

                        Debug.Log($"Creating Clan {{Name:{name}}} {{Owner {Players[id15].Nickname}}}");

                        buffer[0] = (byte)SendMessageType.CreateClan;
                        CopyBuffer(BitConverter.GetBytes(clan.ID), buffer, size4 + 9);
                        foreach (var p in Players.Values)
                            Send(buffer, size4 + 13, p.Host, p.Connection, ReliableChannel);
                    }
                    break;
                }
                case ReceiveMessageType.DestroyClan:
                    var id16 = BitConverter.ToInt32(buffer, 1);
                    if (Clans.TryGetValue(id16, out var clan16) && clan16.Owner.UsesConnection(host, connection))
                    {
                        Debug.Log($"Destroy Clan: {clan16.Name}");

                        // The clan is announced as destroyed first, then every owner and member
                        // reference is cleared before the clan leaves Clans.
                        buffer[0] = (byte)SendMessageType.DestroyClan;
                        foreach (var p in Players.Values)
                            Send(buffer, 5, p.Host, p.Connection, ReliableChannel);

                        clan16.Owner.Clan = null;
                        for (int i = 0; i < clan16.Members.Count; i++)
                        {
                            clan16.Members[i].Clan = null;
                        }
                        Clans.Remove(id16);
                    }
                    break;
                case ReceiveMessageType.ChangeAbilitys:
                    buffer[0] = (byte)SendMessageType.ChangeAbilitys;
                    var id17 = BitConverter.ToInt32(buffer, 1);
                    if (Players.TryGetValue(id17, out var player17) && player17.UsesConnection(host, connection))
                    {
                        // Abilities are read from offset 5. The forwarded length matches the fixed
                        // size that CharacterAbilities reports.
                        player17.Character.Abilities = CharacterAbilities.Deserialize(buffer, 5);

                        foreach (var p in Players.Values)
                            p.Send(Server.ReliableChannel, buffer, 5 + CharacterAbilities.DataSize);
                    }
                    break;
                case ReceiveMessageType.GetPing:
                    // A ping request gets a 1-byte reply back to the same connection.
                    sendBuffer[0] = (byte)SendMessageType.GetPing;
                    Send(sendBuffer, 1, host, connection, ReliableChannel);
                    break;
            }
        }

        /// <summary>
        /// WrongConnection is ignored, so broadcasting to a player whose connection has already
        /// closed adds nothing to the log. Every other non-Ok error is logged.
        /// </summary>
        public static void Send(byte[] buffer, int count, int host, int connection, int channel)
        {
            NetworkTransport.Send(host, connection, channel, buffer, count, out byte error);
            switch ((NetworkError)error)
            {
                case NetworkError.Ok:
                    break;
                case NetworkError.WrongConnection:
                    break;
                default:
                    Debug.LogError(error);
                    break;
            }
        }

        /// <summary>
        /// Builds a MobAnimation message inside the shared receive buffer and runs it through
        /// ExecuteRequest, so it goes out as the 9-byte broadcast. Anything still held in that
        /// buffer is overwritten.
        /// </summary>
        public static void SendMobAnimation(int id, int animation)
        {
            int offset = 0;
            buffer[offset++] = (byte)ReceiveMessageType.MobAnimation;
            offset = CopyBuffer(BitConverter.GetBytes(id), buffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(animation), buffer, offset);
            ExecuteRequest(ReceiveMessageType.MobAnimation, 0, 0);
        }

        /// <summary>
        /// Builds a 25-byte PlayerDamage message in the receive buffer and sends it through the
        /// normal handler. The attacker ID is -1, so the victim's rating is still reset on death
        /// but no player gains.
        /// </summary>
        public static void SendPlayerDamage(int id, int damage, Vector2 pos, float knockBackForce)
        {
            int offset = 0;
            buffer[offset++] = (byte)ReceiveMessageType.PlayerDamage;
            offset = CopyBuffer(BitConverter.GetBytes(id), buffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(damage), buffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(pos.x), buffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(pos.y), buffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(knockBackForce), buffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(-1), buffer, offset);
            ExecuteRequest(ReceiveMessageType.PlayerDamage, 0, 0);
        }

        /// <summary>
        /// Header is 13 bytes: type, mob ID, function ID, and payload length. The payload follows
        /// it. bufLength is written even when buf is null, and in that case no payload bytes are
        /// copied.
        /// </summary>
        public static void SendMobRPC(int id, int funcID, byte[] buf = null, int bufLength = 0)
        {
            int offset = 0;
            sendBuffer[offset++] = (byte)SendMessageType.MobRPC;
            offset = CopyBuffer(BitConverter.GetBytes(id), sendBuffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(funcID), sendBuffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(bufLength), sendBuffer, offset);

            if (buf != null)
            {
                offset = CopyBuffer(buf, sendBuffer, offset, 0, bufLength);
            }

            foreach (var p in Players.Values)
                p.Send(ReliableChannel, sendBuffer, offset);
        }

        /// <summary>
        /// The spawn layout is seven 4-byte fields after the type byte, the same layout as mob
        /// entries in snapshots.
        /// </summary>
        public static void SendSpawnMob(Mob mob)
        {
            int offset = 0;
            sendBuffer[offset++] = (byte)SendMessageType.MobSpawn;
            offset = CopyBuffer(BitConverter.GetBytes(mob.ID), sendBuffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(mob.ResourceID), sendBuffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(mob.Transform.localScale.x), sendBuffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.x), sendBuffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.y), sendBuffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(mob.Transform.eulerAngles.z), sendBuffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(mob.Health), sendBuffer, offset);

            foreach (var p in Players.Values)
                Send(sendBuffer, offset, p.Host, p.Connection, ReliableChannel);
        }

        /// <summary>
        /// Passes the spawn, together with the prefab's RespawnTime, to
        /// CoroutineManager.InvokeMethod. The mob is registered only when its Init callback
        /// supplies it.
        /// </summary>
        public static void SpawnMob(Mob mobPref)
        {
            CoroutineManager.InvokeMethod(() =>
            {
                var instance = Instantiate(mobPref);
                instance.Init(mob =>
                {
                    World_.World.Mobs.Add(mob.ID, mob);
                    SendSpawnMob(mob);

                    // Grows MobBuffer by one 24-byte record and appends the new mob's ID,
                    // position, local z rotation and velocity at the old end.
                    var size = MobBuffer.Length;
                    var buf = new byte[size + 24];
                    for (int i = 0; i < size; i++)
                    {
                        buf[i] = MobBuffer[i];
                    }

                    MobBuffer = buf;
                    size = CopyBuffer(BitConverter.GetBytes(mob.ID), MobBuffer, size);
                    size = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.x), MobBuffer, size);
                    size = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.y), MobBuffer, size);
                    size = CopyBuffer(BitConverter.GetBytes(mob.Transform.localEulerAngles.z), MobBuffer, size);
                    size = CopyBuffer(BitConverter.GetBytes(mob.Rigidbody.velocity.x), MobBuffer, size);
                    size = CopyBuffer(BitConverter.GetBytes(mob.Rigidbody.velocity.y), MobBuffer, size);
                });
            }, mobPref.RespawnTime);
        }

        public static void SendSpawnEnvironment(World_.Environment_.Environment environment)
        {
            int offset = 0;
            sendBuffer[offset++] = (byte)SendMessageType.EnvironmentSpawn;
            offset = CopyBuffer(BitConverter.GetBytes(environment.ID), sendBuffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(environment.ResourceID), sendBuffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(environment.Transform.localScale.x), sendBuffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(environment.Transform.position.x), sendBuffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(environment.Transform.position.y), sendBuffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(environment.Transform.eulerAngles.z), sendBuffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(environment.Health), sendBuffer, offset);

            foreach (var p in Players.Values)
                Send(sendBuffer, offset, p.Host, p.Connection, ReliableChannel);
        }

        /// <summary>
        /// Works like SpawnMob, passing the prefab's RespawnTime with the spawn. A statue is added
        /// to World.Statues and announced, but it has no record in MobBuffer.
        /// </summary>
        public static void SpawnStatue(Statue statuePref)
        {
            CoroutineManager.InvokeMethod(() =>
            {
                var instance = Instantiate(statuePref);
                instance.Init(statue =>
                {
                    World_.World.Statues.Add(statue.ID, statue);
                    SendSpawnStatue(statue);
                });
            }, statuePref.RespawnTime);
        }


        public static void SendSpawnStatue(Statue statue)
        {
            int offset = 0;
            sendBuffer[offset++] = (byte)SendMessageType.StatueSpawn;
            offset = CopyBuffer(BitConverter.GetBytes(statue.ID), sendBuffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(statue.ResourceID), sendBuffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(statue.transform.position.x), sendBuffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(statue.transform.position.y), sendBuffer, offset);

            foreach (var p in Players.Values)
                Send(sendBuffer, offset, p.Host, p.Connection, ReliableChannel);
        }

        /// <summary>
        /// Tells every player the statue's new target as a 9-byte message: type byte, statue ID,
        /// player ID.
        /// </summary>
        public static void SendStatueChangeTarget(int statueId, int playerId)
        {
            int offset = 0;
            sendBuffer[offset++] = (byte)SendMessageType.StatueChangeTarget;
            offset = CopyBuffer(BitConverter.GetBytes(statueId), sendBuffer, offset);
            offset = CopyBuffer(BitConverter.GetBytes(playerId), sendBuffer, offset);

            foreach (var p in Players.Values)
                Send(sendBuffer, offset, p.Host, p.Connection, ReliableChannel);
        }

        public static void SendDestroyStatue(int statueId)
        {
            int offset = 0;
            sendBuffer[offset++] = (byte)SendMessageType.StatueDestroy;
            offset = CopyBuffer(BitConverter.GetBytes(statueId), sendBuffer, offset);

            foreach (var p in Players.Values)
                Send(sendBuffer, offset, p.Host, p.Connection, ReliableChannel);
        }

        /// <summary>
        /// Unlike SpawnMob and SpawnStatue, the object is instantiated at once. Registration and
        /// the spawn broadcast happen in its Init callback.
        /// </summary>
        public static void SpawnEnvironment(World_.Environment_.Environment environment)
        {
            Instantiate(environment).Init((env) =>
            {
                World_.World.Environment.Add(env.ID, env);
                SendSpawnEnvironment(env);
            });
        }

        /// <summary>
        /// Sends a returning player the world in a snapshot like Join's. Each player record here
        /// leaves out the account field, and there is no header ID or spawn position, so the fixed
        /// sizes differ.
        /// </summary>
        public static void SendReconnect(Player player)
        {
            int nicknamesSize = 0;
            int buildingsSize = 0;
            foreach (var p in Players.Values)
            {
                nicknamesSize += System.Text.Encoding.UTF8.GetBytes(p.Nickname).Length;
                buildingsSize += 4 + 24 * p.Buildings.Count;
            }


            int clansSize = 4;
            foreach (var clan in Clans.Values)
            {
                clansSize += System.Text.Encoding.UTF8.GetBytes(clan.Name).Length + 4 * clan.Members.Count + 16;
            }

            // The length is worked out before packing, with 32 fixed bytes per player plus the
            // abilities data.
            int size = 17 + Players.Count * (32 + CharacterAbilities.DataSize) + nicknamesSize + World_.World.BufferSize + buildingsSize + clansSize;

            int offset = 0;
            sendBuffer[offset++] = (byte)ReceiveMessageType.Reconnect;
            offset = CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, offset);
            foreach (var p in Players.Values)
            {
                var nick2 = System.Text.Encoding.UTF8.GetBytes(p.Nickname);
                offset = CopyBuffer(BitConverter.GetBytes(p.ID), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(nick2.Length), sendBuffer, offset);
                offset = CopyBuffer(nick2, sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(p.Character.Health), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(p.SkinID), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(p.Rating), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(p.Character.Transform.position.x), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(p.Character.Transform.position.y), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(p.Character.ToolID), sendBuffer, offset);
                offset = CopyBuffer(p.Character.Abilities.Serialize(), sendBuffer, offset);

                offset = CopyBuffer(BitConverter.GetBytes(p.Buildings.Count), sendBuffer, offset);
                foreach (var b in p.Buildings.Values)
                {
                    offset = CopyBuffer(BitConverter.GetBytes(b.ID), sendBuffer, offset);
                    offset = CopyBuffer(BitConverter.GetBytes(b.ResourceID), sendBuffer, offset);
                    offset = CopyBuffer(BitConverter.GetBytes(b.Health), sendBuffer, offset);
                    offset = CopyBuffer(BitConverter.GetBytes(b.Transform.position.x), sendBuffer, offset);
                    offset = CopyBuffer(BitConverter.GetBytes(b.Transform.position.y), sendBuffer, offset);
                    offset = CopyBuffer(BitConverter.GetBytes(b.Transform.eulerAngles.z), sendBuffer, offset);
                }
            }
            offset = CopyBuffer(BitConverter.GetBytes(World_.World.Environment.Count), sendBuffer, offset);
            foreach (var e in World_.World.Environment.Values)
            {
                offset = CopyBuffer(BitConverter.GetBytes(e.ID), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(e.ResourceID), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(e.Transform.localScale.x), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(e.Transform.position.x), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(e.Transform.position.y), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(e.Transform.eulerAngles.z), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(e.Health), sendBuffer, offset);
            }
            offset = CopyBuffer(BitConverter.GetBytes(World_.World.Mobs.Count), sendBuffer, offset);
            foreach (var m in World_.World.Mobs.Values)
            {
                offset = CopyBuffer(BitConverter.GetBytes(m.ID), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(m.ResourceID), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(m.Transform.localScale.x), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(m.Transform.position.x), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(m.Transform.position.y), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(m.Transform.eulerAngles.z), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(m.Health), sendBuffer, offset);
            }
            offset = CopyBuffer(BitConverter.GetBytes(World_.World.Statues.Count), sendBuffer, offset);
            foreach (var m in World_.World.Statues.Values)
            {
                offset = CopyBuffer(BitConverter.GetBytes(m.ID), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(m.ResourceID), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(m.transform.position.x), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(m.transform.position.y), sendBuffer, offset);
            }
            offset = CopyBuffer(BitConverter.GetBytes((int)((DateTime.Now - StartTime).TotalSeconds) % (12 * 60)), sendBuffer, offset);

            offset = CopyBuffer(BitConverter.GetBytes(Clans.Count), sendBuffer, offset);
            foreach (var clan in Clans.Values)
            {
                var name = System.Text.Encoding.UTF8.GetBytes(clan.Name);
                offset = CopyBuffer(BitConverter.GetBytes(clan.ID), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(name.Length), sendBuffer, offset);
                offset = CopyBuffer(name, sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(clan.Owner?.ID ?? -1), sendBuffer, offset);
                offset = CopyBuffer(BitConverter.GetBytes(clan.Members.Count), sendBuffer, offset);
                for (int j = 0; j < clan.Members.Count; j++)
                {
                    offset = CopyBuffer(BitConverter.GetBytes(clan.Members[j].ID), sendBuffer, offset);
                }
            }

            // Only the reconnecting player receives this. The others were never told it left,
            // because the removal coroutine was cancelled.
            Send(sendBuffer, size, player.Host, player.Connection, ReliableFragmentedChannel);
        }
        #endregion
    }
}
