/*
 * Represents one player on the server: identity, network endpoint, spawned character, buildings
 * and ping statistics. The constructor takes a fresh ID from the shared static counter, then
 * spawns a Character and initializes it with that ID. Send writes raw bytes to the current host
 * and connection, and ChangeConnection can swap these while the same Player object stays in use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Building = Room.World_.Building_.Building;
using Character = Room.World_.Character;

namespace Room
{
    public class Player
    {
        public static int count = 0;

        public int ID { get; private set; }
        public int Host { get; private set; }
        public int Connection { get; private set; }

        public string Nickname;
        public long AccountID;
        public int SkinID;
        public Character Character;
        public Clan Clan;
        public DateTime lastMoveTime;
        public int MovesCount;
        public int AllPing;

        /// <summary>
        /// Averages the ping samples; for example, AllPing 300 over MovesCount 4 gives 75. With no
        /// samples it returns float.MaxValue. Assigning any value ignores that value and resets
        /// both counters.
        /// </summary>
        public float Ping
        {
            get
            {
                if (MovesCount != 0)
                {
                    return AllPing / (float)MovesCount;
                }

                return float.MaxValue;
            }
            set
            {
                MovesCount = 0;
                AllPing = 0;
            }
        }

        public int Rating;

        public Dictionary<int, Building> Buildings = new Dictionary<int, Building>();
        public int[] BuildingsMaxCounts = new int[] { 30, 15, 7, 6 };
        public int[] BuildingsCounts = new int[4];

        public bool HasConnection = true;

        public Player(int connection, int host, long accountID, string nickname, int skinid)
        {
            ID = GenerateID;

            Host = host;
            Connection = connection;
            AccountID = accountID;
            Nickname = nickname;
            lastMoveTime = DateTime.Now;
            SkinID = skinid;

            // skinid indexes NetworkResources.SkinHealths, so it must be in range for that array.
            Character = UnityEngine.Object.Instantiate(NetworkResources.Character);
            Character.Init(ID, NetworkResources.SkinHealths[skinid]);
        }

        public void Send(int channel, byte[] buffer, int length)
        {
            UnityEngine.Networking.NetworkTransport.Send(Host, Connection, channel, buffer, length, out var err);
            if ((UnityEngine.Networking.NetworkError)err != UnityEngine.Networking.NetworkError.Ok)
            {
                Debug.LogError(err);
            }
        }

        public void ChangeConnection(int host, int connection)
        {
            Host = host;
            Connection = connection;
        }

        public bool UsesConnection(int host, int connection) => Host == host && Connection == connection;

        /// <summary>
        /// Each read returns the current count and then increments it, so IDs run 0, 1, 2 and so on
        /// across all players.
        /// </summary>
        public static int GenerateID => count++;
    }
}
