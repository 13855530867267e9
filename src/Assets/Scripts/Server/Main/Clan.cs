/*
 * Holds a clan's name, owner and member list, numbering clans from one static counter shared by
 * every clan.
 */
using System.Collections.Generic;

namespace Room
{
    public class Clan
    {
        public static int count = 0;

        public int ID { get; private set; }

        public string Name;
        public Player Owner;
        public List<Player> Members;

        /// <summary>
        /// Each read increments the shared counter: the first clan gets 0, the next 1.
        /// </summary>
        public int GenerateID => count++;

        public Clan(string name, Player owner)
        {
            ID = GenerateID;

            Name = name;
            // A null owner leaves Owner unset; the owner isn't added to Members.
            if (owner != null)
            {
                Owner = owner;
                Owner.Clan = this;
            }
            Members = new List<Player>();
        }
    }
}
