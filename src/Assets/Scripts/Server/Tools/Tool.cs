/*
 * Base component for tools: holds attack timing data and the owner's transform, and subclasses
 * define what OnAttack does.
 */
using UnityEngine;

public abstract class Tool : MonoBehaviour
{
    [SerializeField] private Tool_AttackData _attackData;
    public Tool_AttackData AttackData => _attackData;

    [SerializeField] private Transform _ownerTransform;
    public Transform OwnerTransform => _ownerTransform;

    public abstract void OnAttack();
}
