/*
 * Makes a melee hit that damages everything inside a box placed in front of the owner and rotated
 * with it.
 */
using UnityEngine;

public class Tool_ShortRange : Tool
{
    [SerializeField] private LayerMask _colliderMask = 0b_10_0011_0111;

    [SerializeField] protected Vector2 _attackOffset = new Vector2(0, 0.7f);
    [SerializeField] protected Vector2 _attackSize = new Vector2(2, 1);

    [SerializeField] private Tool_Strength _strength;

    public LayerMask ColliderMask => _colliderMask;
    public Tool_Strength Strength => _strength;
    public Vector2 AttackOffset => _attackOffset;
    public Vector2 AttackSize => _attackSize;

    public override void OnAttack()
    {
        // rad points along the owner's up axis and rad2 along its right axis, so the offset's y
        // moves the box forward and its x moves it sideways. At angle 0 with offset (0, 0.7), the
        // box center sits 0.7 units above the owner.
        var rad = (OwnerTransform.localEulerAngles.z + 90) * Mathf.Deg2Rad;
        var rad2 = OwnerTransform.localEulerAngles.z * Mathf.Deg2Rad;
        var colliders = Physics2D.OverlapBoxAll(
            new Vector2(
                OwnerTransform.position.x + Mathf.Cos(rad) * _attackOffset.y + Mathf.Cos(rad2) * _attackOffset.x,  
                OwnerTransform.position.y + Mathf.Sin(rad) * _attackOffset.y + Mathf.Sin(rad2) * _attackOffset.x), 
            _attackSize, 
            OwnerTransform.localEulerAngles.z, 
            _colliderMask);
        int targetID = -1;
        foreach (var c in colliders)
        {
            c.GetComponent<IHealth>().TakeDamage(_strength, OwnerTransform.position, targetID);
        }
    }
}
