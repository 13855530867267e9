/*
 * Static dictionaries of environment objects, mobs and statues keyed by int, plus placement
 * helpers. Init asks the server to spawn one object per prefab in NetworkResources.
 * PlaceOnFreeSpot retries random points until a circle there touches no collider.
 */
using System.Collections.Generic;
using UnityEngine;
using Room.World_.Mobs_;

namespace Room.World_
{
    public static class World
    {
        public static Dictionary<int, Environment_.Environment> Environment = new Dictionary<int, Environment_.Environment>();
        public static Dictionary<int, Mob> Mobs = new Dictionary<int, Mob>();
        public static Dictionary<int, Statue> Statues = new Dictionary<int, Statue>();

        /// <summary>
        /// Bytes needed: 4, plus 28 per environment object, 28 per mob and 16 per statue. With 2, 1
        /// and 1, that is 4+56+28+16 = 104.
        /// </summary>
        public static int BufferSize => 4 + 28 * Environment.Count + 28 * Mobs.Count + 16 * Statues.Count;

        public static void Init()
        {
            foreach (var environment in NetworkResources.Environment)
                Server.SpawnEnvironment(environment);
            foreach (var mob in NetworkResources.Mobs)
                Server.SpawnMob(mob);
            foreach (var statue in NetworkResources.Statues)
                Server.SpawnStatue(statue);
        }

        public static bool HasAnyCollision(Vector2 position, float radius)
        {
            return Physics2D.OverlapCircle(position, radius) != null;
        }

        public static void PlaceOnFreeSpot(Transform transform, Rect spawnRect, float radius)
        {
            transform.gameObject.SetActive(false);
            Vector2 pos;
            do
            {
                pos.x = Random.Range(spawnRect.x, spawnRect.x + spawnRect.width);
                pos.y = Random.Range(spawnRect.y, spawnRect.y + spawnRect.height);
            } while (HasAnyCollision(pos, radius));
            transform.position = pos;
            transform.gameObject.SetActive(true);
        }
    }
}
