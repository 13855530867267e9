/// <summary>
/// Kinds of loot a drop can hold, each stored in one byte.
/// </summary>
public enum LootType : byte
{
    Wood,
    Stone,
    Gold,
    Food,
}
