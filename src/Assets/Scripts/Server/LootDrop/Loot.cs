/*
 * Serializable loot entry pairing a loot type with a count range.
 */
using System;
using UnityEngine;

[Serializable]
public class Loot
{
	[SerializeField] private LootType _type;
	public LootType Type => _type;

	[SerializeField, Min(0)] private Vector2Int _minMaxCount;
	/// <summary>
	/// Re-rolled on every read; integer Range excludes the max, so (1,3) yields 1 or 2.
	/// </summary>
	public int Count => UnityEngine.Random.Range(_minMaxCount.x, _minMaxCount.y);
}
