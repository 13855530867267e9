/*
 * Codes for received message kinds, each fitting in one byte. Every code is set explicitly and the
 * numbering skips values such as 3, 4, 7 and 8, so reordering or adding members does not shift the
 * existing codes.
 */
namespace Room
{
    public enum ReceiveMessageType : byte
    {
        Ping = 0,
        Join = 1,
        Reconnect = 2,
        MovePlayer = 5,
        NoMovePlayer = 6,
        PlayerAnimation = 9,
        PlayerTool = 10,
        PlayerDamage = 11,
        PlayerHeal = 12,
        PlayerRespawn = 13,
        CreateBullet = 14,
        ChatMessage = 15,
        GetPing = 16,
        EnvironmentDamage = 18,
        MobDamage = 20,
        MobAnimation = 21,
        CreateBuilding = 23,
        BuildingDamage = 25,
        CreateClan = 26,
        JoinClan = 27,
        AcceptClan = 28,
        LeaveClan = 29,
        DestroyClan = 30,
        ChangeAbilitys = 31,
    }
}
