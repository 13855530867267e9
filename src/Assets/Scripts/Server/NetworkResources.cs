/*
 * Exposes inspector-assigned world data (environment, buildings, mobs, statues, skin healths, the
 * character) through static fields, so other code can reach it without a scene reference. Awake
 * copies each serialized field into its static counterpart, so the statics stay null until this
 * component has woken.
 */
using Room.World_.Environment_;
using System;
using UnityEngine;

using Environment = Room.World_.Environment_.Environment;

public class NetworkResources : MonoBehaviour
{
    [SerializeField] private Room.World_.Environment_.Environment[] _environment;
    public static Environment[] Environment;

    [SerializeField] private Room.World_.Building_.Building[] _buildings;
    public static Room.World_.Building_.Building[] Buildings;

    [SerializeField] private Room.World_.Mobs_.Mob[] _mobs;
    public static Room.World_.Mobs_.Mob[] Mobs;

    [SerializeField] private Statue[] _statues;
    public static Statue[] Statues;

    [SerializeField] private int[] _skinHealths;
    public static int[] SkinHealths;

    [SerializeField] private Room.World_.Character _character;
    public static Room.World_.Character Character;

    /// <summary>
    /// With several instances, the last one to wake decides what the statics hold.
    /// </summary>
    public void Awake()
    {
        Environment = _environment;
        Buildings = _buildings;
        Mobs = _mobs;
        Character = _character;
        SkinHealths = _skinHealths;
        Statues = _statues;
    }
}
