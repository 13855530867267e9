/*
 * Serializable attack timing: total attack time, 0.3 seconds by default, plus a list of event
 * times.
 */
using System;
using UnityEngine;

[Serializable]
public class Tool_AttackData
{
    [SerializeField] private float _attackTime = 0.3f;
    public float AttackTime => _attackTime;

    [SerializeField] private float[] _eventsTimes;
    public float[] EventsTimes => _eventsTimes;
}
