using System.Linq;
using Room;
using UnityEngine;
using Xunit;

using Receive = Room.ReceiveMessageType;
using Sent = Room.SendMessageType;

public class ServerTests
{
    [Fact]
    public void StartListensOnBothHostsAndSpawnsTheWorld()
    {
        foreach (var client in new[] { new Client(), new Client(true) })
            Assert.Equal(100, client.Expect(Sent.Ping).IntAt(5));
        Assert.Equal(60, Application.targetFrameRate);

        var joiner = new Client();
        var state = joiner.Join();
        Assert.Equal(new[] { 0, 1 }, state.Environment.Select(e => e.ResourceID).OrderBy(id => id));
        Assert.True(state.Mobs.Any() || joiner.Next(Sent.MobSpawn) != null);
        Assert.True(state.Statues.Any() || joiner.Next(Sent.StatueSpawn) != null);
    }

    [Fact]
    public void ListenersLearnThePlayerCount()
    {
        var listener = new Client();
        var count = listener.Expect(Sent.Ping).IntAt(1);
        new Client(true).Join();
        Assert.Equal(count + 1, listener.Expect(Sent.Ping).IntAt(1));

        var listeners = Server.Listeners.Count;
        listener.Disconnect();
        Client.Run(0.1);
        Assert.Equal(listeners - 1, Server.Listeners.Count);
    }

    [Fact]
    public void JoinSendsTheRoomAndTellsTheOthers()
    {
        var first = new Client();
        first.Join("first");
        var second = new Client(true);
        var state = second.Join("second", 2);
        Assert.Contains(state.Players, p => p.ID == first.ID && p.Nickname == "first");
        var connect = first.Expect(Sent.PlayerConnect, m => m.IntAt(1) == second.ID);
        connect.Int();
        connect.Long();
        Assert.Equal("second", connect.String());

        var old = second.ID;
        var again = second.Join("again");
        Assert.DoesNotContain(again.Players, p => p.ID == old);
        first.Expect(Sent.PlayerDisconnect, m => m.IntAt(1) == old);
        first.Expect(Sent.PlayerConnect, m => m.IntAt(1) == again.ID);
    }

    [Fact]
    public void MoveStoresTheMovementAndAnswersWithBothBuffers()
    {
        var client = new Client();
        client.Join();
        client.Send(Receive.MovePlayer, client.ID, 10f, 20f, 30f, 1f, 2f);
        Assert.Equal(new[] { 10f, 20f, 30f, 1f, 2f }, client.Expect((Sent)4).Movements()[client.ID]);
        client.Expect((Sent)24);

        new Client().Send(Receive.MovePlayer, client.ID, 50f, 50f, 0f, 0f, 0f);
        Client.Run(0.1);
        client.Send(Receive.NoMovePlayer, client.ID);
        Assert.Equal(10f, client.Expect((Sent)4).Movements()[client.ID][0]);
        client.Expect((Sent)24);
    }

    [Fact]
    public void DroppedPlayerCanReconnectAndIsRemovedAfterAMinute()
    {
        var other = new Client();
        other.Join();
        var dropped = new Client();
        dropped.Join("dropped");
        dropped.Disconnect();
        Client.Run(0.1);

        var back = new Client(true);
        back.Send(Receive.Reconnect, dropped.ID);
        var state = new State(back.Expect((Sent)Receive.Reconnect), false);
        Assert.Contains(state.Players, p => p.ID == dropped.ID && p.Nickname == "dropped");

        back.Disconnect();
        Client.Run(59);
        Assert.False(other.Got(Sent.PlayerDisconnect, m => m.IntAt(1) == dropped.ID));
        other.Expect(Sent.PlayerDisconnect, m => m.IntAt(1) == dropped.ID, 3);
    }

    [Fact]
    public void RelaysGoToEveryPlayer()
    {
        var sender = new Client();
        sender.Join();
        var other = new Client(true);
        other.Join();

        sender.Send(Receive.PlayerAnimation, sender.ID, (byte[])new byte[] { 7 });
        Assert.Equal(7, other.Expect(Sent.PlayerAnimation, m => m.IntAt(1) == sender.ID).Bytes[5]);
        sender.Send(Receive.MobAnimation, 1234, 3);
        Assert.Equal(3, other.Expect(Sent.MobAnimation, m => m.IntAt(1) == 1234).IntAt(5));
        sender.Send(Receive.PlayerTool, sender.ID, 5);
        Assert.Equal(5, other.Expect(Sent.PlayerTool, m => m.IntAt(1) == sender.ID).IntAt(5));
        sender.Send(Receive.CreateBullet, sender.ID, 1f, 2f, 3f, 4f);
        Assert.Equal(21, other.Expect(Sent.CreateBullet, m => m.IntAt(1) == sender.ID).Bytes.Length);
        sender.Send(Receive.ChatMessage, sender.ID, "hello");
        var chat = other.Expect(Sent.ChatMessage, m => m.IntAt(1) == sender.ID);
        chat.Int();
        Assert.Equal("hello", chat.String());

        Assert.Equal(5, new Client().Join().Players.Single(p => p.ID == sender.ID).ToolID);
    }

    [Fact]
    public void EnvironmentDamageLowersHealthAndDestroysWithLoot()
    {
        var client = new Client();
        var target = client.Join().Environment.First();

        client.Send(Receive.EnvironmentDamage, target.ID, 30, 0f, 0f, 0f, 0);
        Assert.Equal(target.Health - 30, client.Expect(Sent.EnvironmentDamage, m => m.IntAt(1) == target.ID).IntAt(5));

        client.Send(Receive.EnvironmentDamage, target.ID, 1000, 0f, 0f, 0f, 0);
        var destroyed = client.Expect(Sent.EnvironmentDamage, m => m.IntAt(1) == target.ID);
        Assert.Equal(1, destroyed.IntAt(21));
        Assert.InRange(destroyed.IntAt(26), 1, 3);
        Assert.Equal(30, destroyed.Bytes.Length);
        var spawn = client.Expect(Sent.EnvironmentSpawn);
        Assert.Equal(target.ResourceID, spawn.IntAt(5));
        Assert.NotEqual(target.ID, spawn.IntAt(1));
    }

    [Fact]
    public void MobDamageKnocksBackThenKillsWithLootAndRespawns()
    {
        var client = new Client();
        client.Join();
        var (id, mob) = client.Mobs().First();

        client.Send(Receive.MobDamage, id, 10, mob[0] - 1, mob[1], 20f, -1);
        Assert.Equal(90, client.Expect(Sent.MobDamage, m => m.IntAt(1) == id).IntAt(5));
        client.Send(Receive.NoMovePlayer, client.ID);
        Assert.True(client.Expect((Sent)24).Movements()[id][3] > 10);

        client.Send(Receive.MobDamage, id, 1000, 0f, 0f, 0f, -1);
        var dead = client.Expect(Sent.MobDamage, m => m.IntAt(1) == id);
        Assert.Equal(1, dead.IntAt(25));
        Assert.Equal((byte)LootType.Gold, dead.Bytes[29]);
        client.Send(Receive.NoMovePlayer, client.ID);
        Assert.False(client.Expect((Sent)24).Movements().ContainsKey(id));
        client.Expect(Sent.MobSpawn, m => m.IntAt(1) != id);
    }

    [Fact]
    public void PlayerDamageHealAndRespawn()
    {
        var attacker = new Client();
        attacker.Join();
        var victim = new Client();
        var start = victim.Join(skin: 1);

        victim.Send(Receive.PlayerDamage, victim.ID, 30, 0f, 0f, 0f, attacker.ID);
        Assert.Equal(120, attacker.Expect(Sent.PlayerDamage, m => m.IntAt(1) == victim.ID).IntAt(5));
        victim.Send(Receive.PlayerHeal, victim.ID, 10);
        Assert.Equal(130, attacker.Expect(Sent.PlayerHeal, m => m.IntAt(1) == victim.ID).IntAt(5));
        victim.Send(Receive.PlayerDamage, victim.ID, 1000, 0f, 0f, 0f, attacker.ID);
        Assert.True(attacker.Expect(Sent.PlayerDamage, m => m.IntAt(1) == victim.ID).IntAt(5) <= 0);
        Assert.Equal(1, new Client().Join().Players.Single(p => p.ID == attacker.ID).Rating);

        victim.Send(Receive.PlayerRespawn, victim.ID);
        var respawn = attacker.Expect(Sent.PlayerRespawn, m => m.IntAt(1) == victim.ID);
        respawn.Int();
        Assert.NotEqual(start.X, respawn.Float());
        victim.Send(Receive.PlayerHeal, victim.ID, 0);
        Assert.Equal(150, attacker.Expect(Sent.PlayerHeal, m => m.IntAt(1) == victim.ID).IntAt(5));
    }

    [Fact]
    public void BuildingsArePlacedDamagedAndDestroyedWithLoot()
    {
        var owner = new Client();
        owner.Join();
        owner.Send(Receive.CreateBuilding, owner.ID, 2, 5f, 6f, 90f, 0);
        var building = owner.Expect(Sent.CreateBuilding, m => m.IntAt(1) == owner.ID).IntAt(21);
        Assert.Equal(1, new Client().Join().Players.Single(p => p.ID == owner.ID).Buildings);

        owner.Send(Receive.BuildingDamage, owner.ID, building, 40, 0f, 0f, 0f);
        Assert.Equal(60, owner.Expect(Sent.BuildingDamage, m => m.IntAt(5) == building).IntAt(9));
        owner.Send(Receive.BuildingDamage, owner.ID, building, 100, 0f, 0f, 0f);
        var destroyed = owner.Expect(Sent.BuildingDamage, m => m.IntAt(5) == building);
        Assert.Equal(1, destroyed.IntAt(25));
        Assert.Equal(34, destroyed.Bytes.Length);
        Assert.Equal(0, new Client().Join().Players.Single(p => p.ID == owner.ID).Buildings);
    }

    [Fact]
    public void ClansAreCreatedJoinedLeftAndDestroyed()
    {
        var owner = new Client();
        owner.Join();
        var member = new Client();
        member.Join();

        owner.Send(Receive.CreateClan, owner.ID, "wolves");
        var clan = member.Expect(Sent.CreateClan, m => m.IntAt(1) == owner.ID).IntAt(15);
        member.Send(Receive.JoinClan, member.ID, clan);
        owner.Expect(Sent.JoinClan, m => m.IntAt(1) == member.ID);
        owner.Send(Receive.AcceptClan, member.ID, clan);
        member.Expect(Sent.AcceptClan, m => m.IntAt(1) == member.ID);
        var listed = new Client().Join().Clans.Single(c => c.ID == clan);
        Assert.Equal(("wolves", owner.ID, member.ID), (listed.Name, listed.Owner, listed.Members.Single()));

        member.Send(Receive.LeaveClan, member.ID);
        owner.Expect(Sent.LeaveClan, m => m.IntAt(1) == member.ID);
        member.Send(Receive.DestroyClan, clan);
        Assert.False(owner.Got(Sent.DestroyClan, m => m.IntAt(1) == clan));
        owner.Send(Receive.DestroyClan, clan);
        member.Expect(Sent.DestroyClan, m => m.IntAt(1) == clan);
        Assert.DoesNotContain(new Client().Join().Clans, c => c.ID == clan);
    }

    [Fact]
    public void AbilitiesAreStoredAndSentToEveryone()
    {
        var player = new Client();
        player.Join();
        var abilities = new CharacterAbilities { AdditionalHealth = 25, MultiplierProtection = 2 }.Serialize();
        player.Send(Receive.ChangeAbilitys, player.ID, abilities);
        Assert.Equal(abilities, player.Expect(Sent.ChangeAbilitys, m => m.IntAt(1) == player.ID).Bytes.Skip(5));
        Assert.Equal(abilities, new Client().Join().Players.Single(p => p.ID == player.ID).Abilities);
    }

    [Fact]
    public void MobsMovementIsWrittenToTheirBuffer()
    {
        var client = new Client();
        client.Join();
        var (id, before) = client.Mobs().First();
        var now = before;
        for (var polls = 0; polls < 30 && (now[0] == before[0] || now[3] == 0 && now[4] == 0); polls++)
        {
            Client.Run(0.1);
            client.Send(Receive.NoMovePlayer, client.ID);
            now = client.Expect((Sent)24).Movements()[id];
        }
        Assert.NotEqual(before[0], now[0]);
        Assert.True(now[3] != 0 || now[4] != 0);
    }

    [Fact]
    public void BossVanishesAndDashesAtANearPlayer()
    {
        var client = new Client();
        client.Join();
        Reader dash = null;
        for (var tries = 0; tries < 100 && dash == null; tries++)
        {
            var boss = client.Mobs().Values.FirstOrDefault(m => m[0] != 500);
            if (boss != null)
                client.Move(boss[0], boss[1]);
            dash = client.Next(Sent.MobRPC, m => m.IntAt(5) == 0 && m.FloatAt(25) != 500, 0.2);
        }
        Assert.NotNull(dash);
        Assert.Equal(21, client.Expect(Sent.MobRPC, m => m.IntAt(5) == 1 && m.IntAt(1) == dash.IntAt(1), 0).Bytes.Length);
        Assert.Equal(90, client.Expect(Sent.PlayerDamage, m => m.IntAt(1) == client.ID).IntAt(5));
        client.Move(-100, -100);
        client.Expect(Sent.MobRPC, m => m.IntAt(5) == 0 && m.FloatAt(25) == 500 && m.FloatAt(29) == 500, 20);
    }

    [Fact]
    public void StatueFollowsTheClosestCharacterAndIsReplaced()
    {
        var client = new Client();
        client.Join();
        var spawn = client.Expect(Sent.StatueSpawn, null, 6);
        var statue = spawn.Int();
        spawn.Int();
        client.Move(spawn.Float(), spawn.Float());
        client.Expect(Sent.StatueChangeTarget, m => m.IntAt(1) == statue && m.IntAt(5) == client.ID);
        client.Move(-100, -100);
        client.Expect(Sent.StatueChangeTarget, m => m.IntAt(1) == statue && m.IntAt(5) == -1);
        client.Expect(Sent.StatueDestroy, m => m.IntAt(1) == statue, 6);
        client.Expect(Sent.StatueSpawn, m => m.IntAt(1) > statue);
    }

    [Fact]
    public void ShortRangeToolHitsTheCharactersInFrontOfItsOwner()
    {
        var front = new Client();
        front.Join();
        var behind = new Client();
        behind.Join();
        front.Move(-200, -199.3f);
        behind.Move(-200, -202);
        Client.Run(0.1);

        var owner = new GameObject();
        owner.transform.position = new Vector3(-200, -200);
        var tool = owner.AddComponent<Tool_ShortRange>();
        Program.Set(tool, "_ownerTransform", owner.transform);
        Program.Set(tool, "_strength", new Tool_Strength());
        tool.OnAttack();

        Assert.Equal(90, front.Expect(Sent.PlayerDamage, m => m.IntAt(1) == front.ID).IntAt(5));
        Assert.False(front.Got(Sent.PlayerDamage, m => m.IntAt(1) == behind.ID));
    }
}
