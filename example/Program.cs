// Starts the server: builds what the server's Unity scene holds, the server object and the prefabs, then runs the frame loop.
using System.Linq;
using System.Reflection;
using Room;
using Room.World_;
using Room.World_.Building_;
using Room.World_.Mobs_;
using UnityEngine;

using Environment = Room.World_.Environment_.Environment;

public static class Program
{
    public const int CharacterLayer = 9;
    public const int EnvironmentLayer = 8;
    public const int BossLayer = 10;
    public const int StatueLayer = 11;

    public static void Main()
    {
        CreateScene();
        PlayerLoop.Run();
    }

    public static GameObject CreateScene()
    {
        // Layer 11 is set to ignore every layer from 0 to 31 except 9, itself included. As a
        // result, a statue overlapping the boss on layer 10, or another statue, raises no trigger
        // message; only characters do.
        for (var layer = 0; layer < 32; layer++)
        {
            if (layer != CharacterLayer)
                Physics2D.IgnoreLayerCollision(StatueLayer, layer);
        }

        var server = new GameObject();
        // The object is kept inactive while its components are added, so AddComponent wakes none
        // of them. They all wake at SetActive(true) below, after NetworkResources' fields are
        // filled in.
        server.SetActive(false);
        server.AddComponent<TargetFPS>();
        server.AddComponent<CoroutineManager>();
        var resources = server.AddComponent<NetworkResources>();
        server.AddComponent<NetworkSyncMovement>();
        server.AddComponent<Server>();

        // Prefabs are built as prefab game objects. These never join the scene's object list, so
        // they stay out of the frame loop.
        var character = Prefab<Character>(CharacterLayer, 0.5f);
        Set(character, "_rigidbody", character.gameObject.AddComponent<Rigidbody2D>());
        Set(character, "_spawnRect", new Rect(0, 0, 100, 100));
        Set(resources, "_character", character);
        Set(resources, "_skinHealths", new[] { 100, 150, 200 });

        Set(resources, "_environment", new[] { Resource<Environment>(0, 1.5f, LootType.Wood), Resource<Environment>(1, 1, LootType.Stone) });
        // Creates four buildings with resource and building IDs 0 to 3. Radius 0 gives them no
        // collider, and because Set returns its target, it can chain inside Select.
        Set(resources, "_buildings", Enumerable.Range(0, 4).Select(i => Set(Resource<Building>(i, 0, LootType.Wood), "_buildingID", i)).ToArray());

        var boss = Resource<Boss_Ghost>(0, 1, LootType.Gold, BossLayer);
        Set(boss, "_rigidbody", boss.gameObject.AddComponent<Rigidbody2D>());
        Set(boss, "_strength", new Tool_Strength());
        Set(boss, "_spawnRect", new Rect(200, 200, 30, 30));
        Set(resources, "_mobs", new Mob[] { boss });

        var statue = Prefab<StatueOfMoney>(StatueLayer, 2);
        statue.Collider.isTrigger = true;
        Set(resources, "_statues", new Statue[] { statue });

        server.SetActive(true);
        return server;
    }

    /// <summary>
    /// Walks from the runtime type up through its base types until one of them declares the named
    /// private instance field, since DeclaredOnly finds a field only on its declaring type. For
    /// example, "_rigidbody" on the boss is found in Mob. A name that no type declares makes the
    /// walk pass object and throw.
    /// </summary>
    public static T Set<T>(T target, string field, object value)
    {
        FieldInfo info;
        for (var type = target.GetType(); (info = type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) == null; type = type.BaseType)
        {
        }
        info.SetValue(target, value);
        return target;
    }

    private static T Prefab<T>(int layer, float radius) where T : MonoBehaviour, new()
    {
        var gameObject = new GameObject(true) { layer = layer };
        var behaviour = gameObject.AddComponent<T>();
        if (radius > 0)
        {
            var collider = gameObject.AddComponent<CircleCollider2D>();
            collider.radius = radius;
            Set(behaviour, "_collider", collider);
        }
        return behaviour;
    }

    /// <summary>
    /// Gives the prefab one loot drop of the given type with a count range of 1 to 4, tags it with
    /// its resource ID, and puts it on the environment layer unless told otherwise.
    /// </summary>
    private static T Resource<T>(int resourceID, float radius, LootType loot, int layer = EnvironmentLayer) where T : MonoBehaviour, new()
    {
        var lootDrop = Set(new Loot(), "_type", loot);
        Set(lootDrop, "_minMaxCount", new Vector2Int(1, 4));
        return Set(Set(Prefab<T>(layer, radius), "_resourceID", resourceID), "_loot", new[] { lootDrop });
    }
}
