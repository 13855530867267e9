using UnityEngine;

public interface IHealth
{
    Transform Transform { get; }

    void TakeDamage(Tool_Strength strength, Vector2 position, int targetID = -1);
}
