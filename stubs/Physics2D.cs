// Stand-in for Unity's 2D physics: circle colliders, rigidbodies moved by their velocity, overlap queries and trigger messages.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider2D : Component
    {
        public bool isTrigger;
    }

    public sealed class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;
    }

    public sealed class Rigidbody2D : Component
    {
        public Vector2 velocity;
    }

    public static class Physics2D
    {
        private static readonly HashSet<(int, int)> ignoredLayers = new HashSet<(int, int)>();
        private static HashSet<(CircleCollider2D, CircleCollider2D)> touching = new HashSet<(CircleCollider2D, CircleCollider2D)>();

        public static void IgnoreLayerCollision(int layer1, int layer2)
        {
            ignoredLayers.Add((Math.Min(layer1, layer2), Math.Max(layer1, layer2)));
        }

        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask)
        {
            var rad = -angle * Mathf.Deg2Rad;
            return Colliders(PlayerLoop.Live()).Where(c =>
            {
                Vector2 offset = c.transform.position - (Vector3)point;
                var local = new Vector2(offset.x * Mathf.Cos(rad) - offset.y * Mathf.Sin(rad), offset.x * Mathf.Sin(rad) + offset.y * Mathf.Cos(rad));
                var closest = new Vector2(Mathf.Clamp(local.x, -size.x / 2, size.x / 2), Mathf.Clamp(local.y, -size.y / 2, size.y / 2));
                return (layerMask & (1 << c.gameObject.layer)) != 0 && (local - closest).sqrMagnitude <= c.radius * c.radius;
            }).ToArray();
        }

        public static Collider2D OverlapCircle(Vector2 point, float radius)
        {
            return Colliders(PlayerLoop.Live()).FirstOrDefault(c => Vector2.Distance(c.transform.position, point) <= c.radius + radius);
        }

        /// <summary>
        /// Unlike Unity, bodies only move by their velocity and are never pushed apart when they
        /// overlap. No OnCollision or OnTriggerStay2D messages are sent, and trigger messages go
        /// out even when neither object has a Rigidbody2D, which Unity requires.
        /// </summary>
        internal static void Simulate(List<GameObject> live, float deltaTime)
        {
            foreach (var body in live.SelectMany(o => o.components.OfType<Rigidbody2D>()))
            {
                body.transform.position += (Vector3)(body.velocity * deltaTime);
            }

            var colliders = Colliders(live).ToList();
            var now = new HashSet<(CircleCollider2D, CircleCollider2D)>(
                from trigger in colliders
                where trigger.isTrigger
                from other in colliders
                where other.gameObject != trigger.gameObject
                    && !ignoredLayers.Contains((Math.Min(trigger.gameObject.layer, other.gameObject.layer), Math.Max(trigger.gameObject.layer, other.gameObject.layer)))
                    && Vector2.Distance(trigger.transform.position, other.transform.position) <= trigger.radius + other.radius
                select (trigger, other));
            foreach (var (trigger, other) in now.Except(touching))
            {
                SendTrigger("OnTriggerEnter2D", trigger, other);
            }
            foreach (var (trigger, other) in touching.Except(now))
            {
                SendTrigger("OnTriggerExit2D", trigger, other);
            }
            touching = now;
        }

        private static IEnumerable<CircleCollider2D> Colliders(IEnumerable<GameObject> live) => live.SelectMany(o => o.components.OfType<CircleCollider2D>());

        private static void SendTrigger(string message, Collider2D trigger, Collider2D other)
        {
            foreach (var behaviour in trigger.gameObject.components.OfType<MonoBehaviour>().ToList())
            {
                PlayerLoop.Send(behaviour, message, other);
            }
            foreach (var behaviour in other.gameObject.components.OfType<MonoBehaviour>().ToList())
            {
                PlayerLoop.Send(behaviour, message, trigger);
            }
        }
    }
}
