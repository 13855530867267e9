/*
 * Refreshes the mob movement buffer once per frame. After the frame ends, it walks
 * Server.MobBuffer record by record, reads each mob index, and writes that mob's current position,
 * rotation and velocity into the bytes after it.
 */
using Room.World_.Mobs_;
using System.Collections;
using UnityEngine;

using World = Room.World_.World;
using Server = Room.Server;
using System;

public class NetworkSyncMovement : MonoBehaviour
{
    private void Start()
    {
        StartCoroutine(MoveSync());
    }

    private IEnumerator MoveSync() { 
        while (true)
        {
            yield return new WaitForEndOfFrame();
            // Byte 0 is skipped; records start at offset 1.
            int i = 1;
            while (i < Server.MobBuffer.Length)
            {
                var index = BitConverter.ToInt32(Server.MobBuffer, i);
                // A record is a 4-byte index followed by the written fields, so the index is read
                // and skipped before writing.
                i += 4;
                var mob = World.Mobs[index];
                // CopyBuffer's returned offset becomes the next write position, packing x, y, z
                // rotation, velocity x and y back to back.
                i = Server.CopyBuffer(BitConverter.GetBytes(mob.Transform.position.x), Server.MobBuffer, i);
                i = Server.CopyBuffer(BitConverter.GetBytes(mob.Transform.position.y), Server.MobBuffer, i);
                i = Server.CopyBuffer(BitConverter.GetBytes(mob.Transform.localEulerAngles.z), Server.MobBuffer, i);
                i = Server.CopyBuffer(BitConverter.GetBytes(mob.Velocity.x), Server.MobBuffer, i);
                i = Server.CopyBuffer(BitConverter.GetBytes(mob.Velocity.y), Server.MobBuffer, i);
            }
        }
    }
}
