using System.Linq;
using Room;
using Xunit;

using Receive = Room.ReceiveMessageType;
using Sent = Room.SendMessageType;

public class RuleTests
{
    [Fact]
    public void ReconnectForAnUnknownPlayerFails()
    {
        var client = new Client();
        client.Send(Receive.Reconnect, 987654);
        Assert.Equal(1, client.Expect(Sent.ConnectFail).Bytes[1]);
    }

    [Fact]
    public void FullRoomRefusesToJoin()
    {
        var probe = new Client();
        var fillers = Enumerable.Range(0, 100 - probe.Expect(Sent.Ping).IntAt(1)).Select(_ => new Client()).ToList();
        fillers.ForEach(f => f.Join());
        probe.Send(Receive.Join, 1L, "late", 0);
        Assert.Equal(0, probe.Expect(Sent.ConnectFail).Bytes[1]);

        fillers.ForEach(f => f.Disconnect());
        Client.Run(61);
    }

    [Fact]
    public void BuildingPastItsKindsMaximumIsRefused()
    {
        var owner = new Client();
        owner.Join();
        for (var i = 0; i < 6; i++)
        {
            owner.Send(Receive.CreateBuilding, owner.ID, 3, (float)i, 0f, 0f, 0);
            owner.Expect(Sent.CreateBuilding, m => m.IntAt(1) == owner.ID);
        }
        owner.Send(Receive.CreateBuilding, owner.ID, 3, 9f, 0f, 0f, 0);
        Assert.False(owner.Got(Sent.CreateBuilding, m => m.IntAt(1) == owner.ID));
    }

    [Fact]
    public void DamageToADeadPlayerIsIgnored()
    {
        var victim = new Client();
        victim.Join();
        victim.Send(Receive.PlayerDamage, victim.ID, 1000, 0f, 0f, 0f, -1);
        victim.Expect(Sent.PlayerDamage, m => m.IntAt(1) == victim.ID);
        victim.Send(Receive.PlayerDamage, victim.ID, 10, 0f, 0f, 0f, -1);
        Assert.False(victim.Got(Sent.PlayerDamage, m => m.IntAt(1) == victim.ID));
    }

    [Fact]
    public void JoinListsTheClansLeftAfterAnEarlierOneIsDestroyed()
    {
        var first = new Client();
        first.Join();
        var second = new Client();
        second.Join();
        var member = new Client();
        member.Join();
        first.Send(Receive.CreateClan, first.ID, "first");
        var firstClan = first.Expect(Sent.CreateClan, m => m.IntAt(1) == first.ID).IntAt(14);
        second.Send(Receive.CreateClan, second.ID, "second");
        var secondClan = second.Expect(Sent.CreateClan, m => m.IntAt(1) == second.ID).IntAt(15);
        second.Send(Receive.AcceptClan, member.ID, secondClan);
        member.Expect(Sent.AcceptClan, m => m.IntAt(1) == member.ID);
        first.Send(Receive.DestroyClan, firstClan);
        first.Expect(Sent.DestroyClan, m => m.IntAt(1) == firstClan);

        var clans = new Client().Join().Clans;
        Assert.DoesNotContain(clans, c => c.ID == firstClan);
        var listed = clans.Single(c => c.ID == secondClan);
        Assert.Equal(("second", second.ID, member.ID), (listed.Name, listed.Owner, listed.Members.Single()));
    }
}
