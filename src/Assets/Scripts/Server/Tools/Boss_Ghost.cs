/*
 * Runs a ghost boss mob as an endless coroutine. It wanders near visible targets for four seconds,
 * vanishes, then reappears beside a target and lunges at it. Box overlap queries around the ghost
 * pick where it goes. Each teleport is written straight into this mob's entry in the shared
 * Room.Server.MobBuffer and announced with a mob RPC.
 */
using Room.World_.Mobs_;
using System;
using System.Collections;
using UnityEngine;

using Random = UnityEngine.Random;

public class Boss_Ghost : Mob
{
    [Header("View")]
    [SerializeField] private LayerMask _colliderMask = 0b_10_0011_0111;
    [SerializeField] private Vector2 _viewRectSize = new Vector2(16, 9);

    [SerializeField] private Tool_Strength _strength;

    public LayerMask ColliderMask => _colliderMask;
    public Vector2 ViewRectSize => _viewRectSize;
    public Tool_Strength Strength => _strength;

    protected override void OnInitialized()
    {
        // Starts the behaviour loop once the mob is initialized and keeps the coroutine handle in
        // CurrentState.
        CurrentState = StartCoroutine(RestState());
    }

    protected IEnumerator RestState()
    {
        yield return new WaitForSeconds(Random.Range(0.1f, 0.2f));
        var buf = new byte[20];
        IHealth enemy = null;
        while (true)
        {
            // Runs four wander steps, one per second. Each step sets TargetPosition to a point 3
            // units from a random target in view, or from the ghost itself when nothing is in
            // view.
            for (int i = 0; i < 4; i++)
            {
                var colliders = Physics2D.OverlapBoxAll(Transform.position, _viewRectSize, 0, _colliderMask);
                Vector3 dir;
                // Rejects the zero vector, because its normalized form is zero and would give no
                // 3-unit offset.
                do
                {
                    dir = new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f));
                } while (dir.sqrMagnitude == 0);
                if (colliders.Length != 0)
                {
                    // Relies on every collider that matches the mask carrying an IHealth
                    // component.
                    dir = colliders[Random.Range(0, colliders.Length)].GetComponent<IHealth>().Transform.position + dir.normalized * 3f;
                }
                else
                {
                    dir = Transform.position + dir.normalized * 3f;
                }
                TargetPosition = dir;

                yield return new WaitForSeconds(1);
            }

            // Samples targets before vanishing, so the reappearance uses what was in view at the
            // old position.
            var colliders2 = Physics2D.OverlapBoxAll(Transform.position, _viewRectSize, 0, _colliderMask);
            var previousPos = Transform.position;
            Transform.position = new Vector3(500, 500);
            TargetPosition = new Vector2(500, 500);
            // MobBuffer entries are 24 bytes starting at offset 1: a 4-byte ID, then x, y, angle
            // and two zero ints. This loop overwrites this mob's entry with the parked position
            // (500, 500).
            for (int index = 1; index < Room.Server.MobBuffer.Length; index += 24)
            {
                if (BitConverter.ToInt32(Room.Server.MobBuffer, index) == ID)
                {
                    index += 4;
                    index = Room.Server.CopyBuffer(BitConverter.GetBytes(500f), Room.Server.MobBuffer, index);
                    index = Room.Server.CopyBuffer(BitConverter.GetBytes(500f), Room.Server.MobBuffer, index);
                    index = Room.Server.CopyBuffer(BitConverter.GetBytes(0), Room.Server.MobBuffer, index);
                    index = Room.Server.CopyBuffer(BitConverter.GetBytes(0), Room.Server.MobBuffer, index);
                    index = Room.Server.CopyBuffer(BitConverter.GetBytes(0), Room.Server.MobBuffer, index);
                    break;
                }
            }

            Room.Server.CopyBuffer(BitConverter.GetBytes(previousPos.x), buf, 0);
            Room.Server.CopyBuffer(BitConverter.GetBytes(previousPos.y), buf, 4);
            // RPC 1 carries the 8-byte position the ghost left.
            Room.Server.SendMobRPC(ID, 1, buf, 8);

            yield return new WaitForSeconds(1);

            Vector3 targetPos;
            Vector2 direction;
            do
            {
                targetPos = new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f));
            } while (targetPos.sqrMagnitude == 0);
            if (colliders2.Length != 0)
            {
                enemy = colliders2[Random.Range(0, colliders2.Length)].GetComponent<IHealth>();
                targetPos = enemy.Transform.position + targetPos.normalized * 3f;
                direction = enemy.Transform.position - targetPos;
                // Atan2 gives the angle of the vector to the enemy, measured from +x. Subtracting
                // 90 turns the transform's up axis onto that vector, so an enemy straight to the
                // right gives -90 degrees.
                Transform.eulerAngles = new Vector3(0, 0, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg - 90);
            }
            else
            {
                enemy = null;
                targetPos = previousPos + targetPos.normalized * 3f;
                Transform.eulerAngles = new Vector3(0, 0, Random.Range(0f, 360f));
            }
            // Keeps the reappearance point between -12.5 and 237.5 on both axes; for example, a
            // target at x = 240 lands at 237.5.
            targetPos.x = Mathf.Clamp(targetPos.x, -12.5f, 237.5f);
            targetPos.y = Mathf.Clamp(targetPos.y, -12.5f, 237.5f);
            Transform.position = targetPos;

            // Writes the new position and rotation into this mob's entry, using the same 24-byte
            // layout as above.
            for (int index = 1; index < Room.Server.MobBuffer.Length; index += 24)
            {
                if (BitConverter.ToInt32(Room.Server.MobBuffer, index) == ID)
                {
                    index += 4;
                    index = Room.Server.CopyBuffer(BitConverter.GetBytes(targetPos.x), Room.Server.MobBuffer, index);
                    index = Room.Server.CopyBuffer(BitConverter.GetBytes(targetPos.y), Room.Server.MobBuffer, index);
                    index = Room.Server.CopyBuffer(BitConverter.GetBytes(Transform.localEulerAngles.z), Room.Server.MobBuffer, index);
                    index = Room.Server.CopyBuffer(BitConverter.GetBytes(0), Room.Server.MobBuffer, index);
                    index = Room.Server.CopyBuffer(BitConverter.GetBytes(0), Room.Server.MobBuffer, index);
                    break;
                }
            }

            // RPC 0 carries 20 bytes: position x, y and rotation z, then either (500, 500) when no
            // enemy was chosen or the knockback vector.
            Room.Server.CopyBuffer(BitConverter.GetBytes(Transform.position.x), buf, 0);
            Room.Server.CopyBuffer(BitConverter.GetBytes(Transform.position.y), buf, 4);
            Room.Server.CopyBuffer(BitConverter.GetBytes(Transform.eulerAngles.z), buf, 8);

            if (enemy == null)
            {
                TargetPosition = Transform.position;
                Room.Server.CopyBuffer(BitConverter.GetBytes(500f), buf, 12);
                Room.Server.CopyBuffer(BitConverter.GetBytes(500f), buf, 16);
                Room.Server.SendMobRPC(ID, 0, buf, 20);
            }
            else
            {
                TargetPosition = targetPos + Transform.up * 10;
                direction = Transform.position - Transform.up;

                AddKnockback(direction, 20);

                Room.Server.CopyBuffer(BitConverter.GetBytes(direction.x), buf, 12);
                Room.Server.CopyBuffer(BitConverter.GetBytes(direction.y), buf, 16);
                Room.Server.SendMobRPC(ID, 0, buf, 20);

                // Delays the hit by distance / 40 seconds, and the second wait tops the step up to
                // 0.5 seconds. At distance 8, t = 0.2, followed by 0.3 more.
                var t = Vector2.Distance(Transform.position, enemy.Transform.position) / 40;
                yield return new WaitForSeconds(t);

                enemy?.TakeDamage(Strength, Transform.position);
                yield return new WaitForSeconds(0.5f - t);
            }
        }
    }
}
