/*
 * Serializable per-tool strength settings: knockback force, separate damage for environment,
 * entities and buildings, and a long-distance flag, with numeric values kept at zero or above.
 */
using System;
using UnityEngine;

[Serializable]
public class Tool_Strength
{
    /// <summary>
    /// New entries start with force 1 and damage 10 for each kind.
    /// </summary>
    [SerializeField, Min(0)] private float _knockBackForce = 1;
    public float KnockBackForce => _knockBackForce;

    [SerializeField, Min(0)] private int _environmentDamage = 10;
    public int EnvironmentDamage => _environmentDamage;

    [SerializeField, Min(0)] private int _entityDamage = 10;
    public int EntityDamage => _entityDamage;

    [SerializeField] private bool _isLongDistance;
    public bool IsLongDistance => _isLongDistance;
    [SerializeField, Min(0)] private int _buildingDamage = 10;

    public int BuildingDamage => _buildingDamage;
}
