/*
 * Shared behaviour of mobs. Init gives each mob an ID from a counter shared by all mobs, full
 * health and a free random spot in SpawnRect, and aims TargetPosition at that spot. It then runs
 * the subclass hook OnInitialized before the caller's callback. Each frame, Update steers the
 * rigidbody toward TargetPosition, which only Mob and its subclasses can set. Knock-back adds to
 * that velocity and fades through the same blend. On death, the base class has the server spawn a
 * fresh mob from the prefab at this mob's ResourceID.
 */
using System;
using UnityEngine;

namespace Room.World_.Mobs_
{
    public abstract class Mob : MonoBehaviour
    {
        [SerializeField] private CircleCollider2D _collider;
        public CircleCollider2D Collider => _collider;

        [SerializeField] private Rigidbody2D _rigidbody;
        public Rigidbody2D Rigidbody => _rigidbody;

        [SerializeField] private int _resourceID;
        public int ResourceID => _resourceID;

        [SerializeField] private int _maxHealth = 100;
        public int MaxHealth => _maxHealth;

        [SerializeField] private Loot[] _loot;
        public Loot[] Loot => _loot;

        [SerializeField] private float _respawnTime = 30;
        public float RespawnTime => _respawnTime;

        [SerializeField] private float _speed = 3;
        public float Speed => _speed;

        [SerializeField] private Rect _spawnRect = new Rect(0, 0, 389.12f, 389.12f);
        public Rect SpawnRect => _spawnRect;

        public int ID { get; private set; }
        public int Health { get; set; }
        public Transform Transform => transform;
        public Vector2 Velocity => Rigidbody.velocity;

        public Coroutine CurrentState { get; protected set; }
        public Vector2 TargetPosition { get; protected set; }

        private static int nextID;
        public static int GenerateID => nextID++;

        public void Init(Action<Mob> onInitialized)
        {
            ID = GenerateID;
            Health = MaxHealth;
            World.PlaceOnFreeSpot(transform, SpawnRect, Collider.radius);
            TargetPosition = transform.position;

            OnInitialized();

            onInitialized?.Invoke(this);
        }

        protected virtual void OnInitialized() { }

        private void Update()
        {
            var way = TargetPosition - (Vector2)transform.position;
            // Within 0.1 units of the target (squared distance 0.01), the walk velocity is zero,
            // so the mob coasts to a stop instead of steering.
            var walk = way.sqrMagnitude > 0.01f ? way.normalized * Speed : Vector2.zero;
            // Keeps 90% of the old velocity and adds 10% of the walk velocity each frame. Starting
            // from rest with walk (3,0), one frame gives (0.3,0) and the next gives (0.57,0). A
            // knock-back of 10 with no walk fades to about 3.5 after ten frames.
            Rigidbody.velocity = Rigidbody.velocity * 0.9f + walk * 0.1f;
        }

        public void AddKnockback(Vector2 from, float force)
        {
            Rigidbody.velocity += ((Vector2)transform.position - from).normalized * force;
        }

        public virtual void OnHit(IHealth attacker) { }

        public virtual void OnDead(IHealth killer)
        {
            // NetworkResources.Mobs is indexed by ResourceID, so a mob's ResourceID has to be its
            // prefab's position in that array.
            Server.SpawnMob(NetworkResources.Mobs[ResourceID]);
        }
    }
}
