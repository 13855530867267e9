/*
 * A player character. Init sets its ID and starting health, then moves it to a random spot in
 * SpawnRect where a circle of its collider's radius overlaps no collider, so Collider must be set
 * first. TakeDamage changes no local state: it passes the tool's entity damage, its knock-back
 * force and the hit position to Server.SendPlayerDamage.
 */
using UnityEngine;

namespace Room.World_
{
    public class Character : MonoBehaviour, IHealth
    {
        [SerializeField] private CircleCollider2D _collider;
        public CircleCollider2D Collider => _collider;

        [SerializeField] private Rigidbody2D _rigidbody;
        public Rigidbody2D Rigidbody => _rigidbody;

        [SerializeField] private Rect _spawnRect = new Rect(0, 0, 389.12f, 389.12f);
        public Rect SpawnRect => _spawnRect;

        public int ID { get; private set; }
        public int Health { get; set; }
        public int ToolID { get; set; }
        public CharacterAbilities Abilities { get; set; } = new CharacterAbilities();
        public Transform Transform => transform;

        public void Init(int id, int health)
        {
            ID = id;
            Health = health;
            World.PlaceOnFreeSpot(transform, SpawnRect, Collider.radius);
        }

        public void TakeDamage(Tool_Strength strength, Vector2 position, int targetID = -1)
        {
            Server.SendPlayerDamage(ID, strength.EntityDamage, position, strength.KnockBackForce);
        }
    }
}
