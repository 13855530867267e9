/*
 * Base for statues that spawn at a free random spot, follow the closest character inside their
 * trigger, and remove themselves after a fixed lifetime. Init must run first: it starts the
 * lifetime timer, creates the player list, hides the object and assigns an ID. A coroutine then
 * tries positions until World reports no collision, places and shows the statue, and calls
 * OnInitialized and the callback. When time runs out, a replacement is spawned before this statue
 * is removed and destroyed.
 */
using Room;
using Room.World_;
using Room.World_.Mobs_;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public abstract class Statue : MonoBehaviour
{
    [SerializeField] private CircleCollider2D _collider;
    public CircleCollider2D Collider => _collider;

    [SerializeField] private int _resourceID;
    public int ResourceID => _resourceID;

    [SerializeField] private float _respawnTime = 30;
    public float RespawnTime => _respawnTime;

    [SerializeField] private float _destroyTime = 180;
    public float DestroyTime => _destroyTime;

    [SerializeField] private Rect _spawnRect = new Rect(0, 0, 389.12f, 389.12f);
    public Rect SpawnRect => _spawnRect;

    public int ID { get; private set; }

    public Character Target { get; protected set; }
    protected LinkedList<Character> players;

    private static int nextID;
    public static int GenerateID => nextID++;

    private void OnTriggerEnter2D(Collider2D collision)
    {
        players.AddLast(collision.gameObject.GetComponent<Character>());
    }

    private void OnTriggerExit2D(Collider2D collision)
    {
        players.Remove(collision.gameObject.GetComponent<Character>());
    }

    public void Init(Action<Statue> onInitialized)
    {
        // Coroutines run on CoroutineManager because Unity can't start or keep coroutines on an
        // object that is inactive, as this one is until placed.
        CoroutineManager.Instance.StartCoroutine(DestroyCoroutine());

        players = new LinkedList<Character>();

        gameObject.SetActive(false);

        ID = GenerateID;

        CoroutineManager.Instance.StartCoroutine(InitializationCoroutine(onInitialized));
    }

    private IEnumerator InitializationCoroutine(Action<Statue> onInitialized)
    {
        yield return null;
        Vector2 pos;
        do
        {
            pos.x = UnityEngine.Random.Range(SpawnRect.x, SpawnRect.x + SpawnRect.width);
            pos.y = UnityEngine.Random.Range(SpawnRect.y, SpawnRect.y + SpawnRect.height);
            // Yielding between tries spreads the search over frames instead of stalling one.
            yield return null;
        } while (World.HasAnyCollision(pos, Collider.radius));
        transform.position = pos;

        gameObject.SetActive(true);

        OnInitialized();

        onInitialized?.Invoke(this);
    }

    protected virtual void OnInitialized() { }

    private void Update()
    {
        var c = GetTheClosest();
        // Equals copes with null, so losing the last player also counts as a change.
        if (!Equals(Target, c))
        {
            Target = c;
            // -1 tells clients the statue has no target.
            Server.SendStatueChangeTarget(ID, Target?.ID ?? -1);
        }
    }

    protected Character GetTheClosest()
    {
        Character c = null;
        float min = float.PositiveInfinity;
        foreach (var p in players)
        {
            // Squared distance skips the square root and keeps the same ordering.
            float m = (p.transform.position - transform.position).sqrMagnitude;
            if (m < min)
            {
                c = p;
                min = m;
            }
        }
        return c;
    }

    private void Destroy()
    {
        // The replacement always comes from the first statue prefab, whatever this statue's type.
        Server.SpawnStatue(NetworkResources.Statues[0]);
        World.Statues.Remove(ID);
        Server.SendDestroyStatue(ID);
        Destroy(gameObject);
    }

    private IEnumerator DestroyCoroutine()
    {
        yield return new WaitForSeconds(DestroyTime);
        Destroy();
    }
}
