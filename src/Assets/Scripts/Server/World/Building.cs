/*
 * Holds building prefab data and per-instance state. Init takes the next ID from a counter shared
 * by all buildings, starting at 0, resets Health to MaxHealth, and places the building at pos,
 * turned about z by rot degrees.
 */
using UnityEngine;

namespace Room.World_.Building_
{
    public class Building : MonoBehaviour
    {
        [SerializeField] private int _resourceID;
        public int ResourceID => _resourceID;

        [SerializeField] private int _buildingID;
        public int BuildingID => _buildingID;

        [SerializeField] private int _maxHealth = 100;
        public int MaxHealth => _maxHealth;

        [SerializeField] private Loot[] _loot;
        public Loot[] Loot => _loot;

        public int ID { get; private set; }
        public int Health { get; set; }
        public Transform Transform => transform;

        private static int nextID;
        public static int GenerateID => nextID++;

        public void Init(Vector2 pos, float rot)
        {
            ID = GenerateID;
            Health = MaxHealth;
            transform.position = pos;
            transform.eulerAngles = new Vector3(0, 0, rot);
        }
    }
}
