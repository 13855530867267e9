using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using Room;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A game client of the started server: it sends what Server.ExecuteRequest reads and reads what comes back,
// running the server's frame loop while it waits.
sealed class Client
{
    static Client()
    {
        Program.CreateScene();
        Program.Set(NetworkResources.Mobs[0], "_respawnTime", 0.5f);
        Program.Set(NetworkResources.Statues[0], "_respawnTime", 0.2f);
        Program.Set(NetworkResources.Statues[0], "_destroyTime", 5f);
        PlayerLoop.RunFrame();
    }

    // Every client stays open, so that no later client gets a closed one's port and is taken for it.
    private static readonly List<Client> all = new List<Client>();

    private readonly UdpClient udp;
    private readonly ClientWebSocket web;
    private readonly byte[] webBuffer = new byte[65536];
    private Task<WebSocketReceiveResult> pending;
    private readonly List<byte[]> inbox = new List<byte[]>();

    public int ID;

    public Client(bool overWebSocket = false)
    {
        all.Add(this);
        if (overWebSocket)
        {
            web = new ClientWebSocket();
            web.ConnectAsync(new Uri("ws://127.0.0.1:8568"), default).Wait();
        }
        else
        {
            udp = new UdpClient();
            udp.Connect("127.0.0.1", 8567);
            udp.Send(new byte[0], 0);
        }
    }

    public static void Run(double seconds)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < end)
            PlayerLoop.RunFrame();
    }

    public void Send(ReceiveMessageType type, params object[] fields)
    {
        var bytes = new List<byte> { (byte)type };
        foreach (var field in fields)
        {
            bytes.AddRange(field switch
            {
                int i => BitConverter.GetBytes(i),
                float f => BitConverter.GetBytes(f),
                long l => BitConverter.GetBytes(l),
                string s => BitConverter.GetBytes(Encoding.UTF8.GetByteCount(s)).Concat(Encoding.UTF8.GetBytes(s)),
                _ => (byte[])field,
            });
        }
        if (udp != null)
            udp.Send(bytes.ToArray(), bytes.Count);
        else
            web.SendAsync(bytes.ToArray(), WebSocketMessageType.Binary, true, default).Wait();
    }

    public void Disconnect()
    {
        if (udp != null)
            udp.Send(new byte[0], 0);
        else
            web.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default).Wait();
    }

    // The first message of this type (and match) that has come or comes within the time; null if none.
    public Reader Next(byte type, Func<Reader, bool> match = null, double seconds = 5)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (true)
        {
            Drain();
            var found = inbox.FirstOrDefault(m => m[0] == type && (match == null || match(new Reader(m))));
            if (found != null)
            {
                inbox.Remove(found);
                return new Reader(found);
            }
            if (DateTime.Now > end)
                return null;
            PlayerLoop.RunFrame();
        }
    }

    public Reader Next(SendMessageType type, Func<Reader, bool> match = null, double seconds = 5) => Next((byte)type, match, seconds);

    public Reader Expect(SendMessageType type, Func<Reader, bool> match = null, double seconds = 5)
    {
        var message = Next((byte)type, match, seconds);
        Assert.True(message != null, $"no {type}");
        return message;
    }

    // Whether a message of this type (and match) came before the answer to a GetPing sent now.
    public bool Got(SendMessageType type, Func<Reader, bool> match = null)
    {
        Send(ReceiveMessageType.GetPing);
        Expect(SendMessageType.GetPing);
        return Next(type, match, 0) != null;
    }

    public State Join(string nick = "bob", int skin = 0)
    {
        Send(ReceiveMessageType.Join, 42L, nick, skin);
        var reply = Next((byte)ReceiveMessageType.Join);
        Assert.NotNull(reply);
        var state = new State(reply, true);
        ID = state.ID;
        return state;
    }

    // The mobs' movement buffer, once a mob lives.
    public Dictionary<int, float[]> Mobs()
    {
        for (var polls = 0; ; polls++)
        {
            Send(ReceiveMessageType.NoMovePlayer, ID);
            var mobs = Expect((SendMessageType)24).Movements();
            if (mobs.Count > 0 || polls == 50)
                return mobs;
            Run(0.1);
        }
    }

    public void Move(float x, float y) => Send(ReceiveMessageType.MovePlayer, ID, x, y, 0f, 0f, 0f);

    private void Drain()
    {
        if (udp != null)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (udp.Available > 0)
                inbox.Add(udp.Receive(ref from));
            return;
        }
        while ((pending ??= web.ReceiveAsync(webBuffer, default)).IsCompleted)
        {
            inbox.Add(webBuffer.Take(pending.Result.Count).ToArray());
            pending = null;
        }
    }
}

// Reads a message's fields in order, after its type byte.
sealed class Reader
{
    public readonly byte[] Bytes;
    public int Offset = 1;

    public Reader(byte[] bytes) => Bytes = bytes;

    public int Int() => BitConverter.ToInt32(Bytes, (Offset += 4) - 4);
    public float Float() => BitConverter.ToSingle(Bytes, (Offset += 4) - 4);
    public long Long() => BitConverter.ToInt64(Bytes, (Offset += 8) - 8);
    public byte[] Take(int count) => Bytes.Skip((Offset += count) - count).Take(count).ToArray();
    public string String() => Encoding.UTF8.GetString(Take(Int()));
    public int IntAt(int offset) => BitConverter.ToInt32(Bytes, offset);
    public float FloatAt(int offset) => BitConverter.ToSingle(Bytes, offset);

    // The mobs' or players' movement buffer: ID -> position, rotation and velocity.
    public Dictionary<int, float[]> Movements()
    {
        var entries = new Dictionary<int, float[]>();
        while (Offset < Bytes.Length)
            entries[Int()] = new[] { Float(), Float(), Float(), Float(), Float() };
        return entries;
    }
}

// The whole room as the join and reconnect replies carry it.
sealed class State
{
    public record PlayerInfo(int ID, string Nickname, int Health, int Rating, int ToolID, byte[] Abilities, int Buildings);
    public record Thing(int ID, int ResourceID, float X, float Y, int Health);
    public record ClanInfo(int ID, string Name, int Owner, int[] Members);

    public int ID;
    public float X, Y;
    public List<PlayerInfo> Players = new List<PlayerInfo>();
    public List<Thing> Environment = new List<Thing>(), Mobs = new List<Thing>(), Statues = new List<Thing>();
    public List<ClanInfo> Clans = new List<ClanInfo>();

    public State(Reader r, bool join)
    {
        if (join)
            ID = r.Int();
        for (var n = r.Int(); n > 0; n--)
        {
            var id = r.Int();
            if (join)
                r.Long();
            var nick = r.String();
            var health = r.Int();
            r.Int();
            var rating = r.Int();
            r.Take(8);
            var tool = r.Int();
            var abilities = r.Take(48);
            var buildings = r.Int();
            r.Take(24 * buildings);
            Players.Add(new PlayerInfo(id, nick, health, rating, tool, abilities, buildings));
        }
        if (join)
        {
            X = r.Float();
            Y = r.Float();
        }
        foreach (var list in new[] { Environment, Mobs })
        {
            for (var n = r.Int(); n > 0; n--)
            {
                var (id, resource, _, x, y, _) = (r.Int(), r.Int(), r.Float(), r.Float(), r.Float(), r.Float());
                list.Add(new Thing(id, resource, x, y, r.Int()));
            }
        }
        for (var n = r.Int(); n > 0; n--)
            Statues.Add(new Thing(r.Int(), r.Int(), r.Float(), r.Float(), 0));
        r.Int();
        for (var n = r.Int(); n > 0; n--)
            Clans.Add(new ClanInfo(r.Int(), r.String(), r.Int(), Enumerable.Range(0, r.Int()).Select(_ => r.Int()).ToArray()));
        Assert.Equal(r.Bytes.Length, r.Offset);
    }
}
