/*
 * An environment object. Init takes the next ID from a counter shared by all Environment
 * instances, resets Health to MaxHealth, and moves the object to a free random spot in SpawnRect,
 * which needs Collider to be set. It then hands the object to the optional callback, so the
 * callback already sees the final ID, health and position.
 */
using System;
using UnityEngine;

namespace Room.World_.Environment_
{
    public class Environment : MonoBehaviour
    {
        [SerializeField] private CircleCollider2D _collider;
        public CircleCollider2D Collider => _collider;

        [SerializeField] private int _resourceID;
        public int ResourceID => _resourceID;

        [SerializeField] private int _maxHealth = 100;
        public int MaxHealth => _maxHealth;

        [SerializeField] private Loot[] _loot;
        public Loot[] Loot => _loot;

        [SerializeField] private Rect _spawnRect = new Rect(0, 0, 389.12f, 389.12f);
        public Rect SpawnRect => _spawnRect;

        public int ID { get; private set; }
        public int Health { get; set; }
        public Transform Transform => transform;

        private static int nextID;
        public static int GenerateID => nextID++;

        public void Init(Action<Environment> onInitialized)
        {
            ID = GenerateID;
            Health = MaxHealth;
            World.PlaceOnFreeSpot(transform, SpawnRect, Collider.radius);

            onInitialized?.Invoke(this);
        }
    }
}
