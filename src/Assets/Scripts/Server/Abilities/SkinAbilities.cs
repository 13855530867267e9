/*
 * Holds a bundle of character stat modifiers and converts it to and from a fixed 48-byte binary
 * form. Each stat has an integer bonus plus a float multiplier. Serialize and Deserialize walk the
 * twelve fields in the same order, so changing one means changing the other and DataSize too. The
 * + operator merges two bundles, so several modifier sources can stack into one.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class CharacterAbilities
{
    public int AdditionalMovementSpeed;
    /// <summary>
    /// Multipliers default to 1 and bonuses to 0, so a new instance leaves stats unchanged and is
    /// the identity for the + operator.
    /// </summary>
    public float MultiplierMovementSpeed = 1;
    public int AdditionalDamageShortRange;
    public float MultiplierDamageShortRange = 1;
    public int AdditionalDamageLongRange;
    public float MultiplierDamageLongRange = 1;
    public int AdditionalHealth;
    public float MultiplierHealth = 1;
    public int AdditionalRegeneration;
    public float MultiplierRegeneration = 1;
    public int AdditionalProtection;
    public float MultiplierProtection = 1;

    /// <summary>
    /// Six int and six float fields at 4 bytes each give 12 × 4 = 48 bytes, the exact length
    /// Serialize produces.
    /// </summary>
    public static int DataSize => 48;

    public byte[] Serialize()
    {
        var buffer = new List<byte>(DataSize);

        // Each stat writes its bonus first, then its multiplier. BitConverter uses the machine's
        // byte order, so the reading side must share that endianness.
        buffer.AddRange(BitConverter.GetBytes(AdditionalMovementSpeed));
        buffer.AddRange(BitConverter.GetBytes(MultiplierMovementSpeed));

        buffer.AddRange(BitConverter.GetBytes(AdditionalDamageShortRange));
        buffer.AddRange(BitConverter.GetBytes(MultiplierDamageShortRange));

        buffer.AddRange(BitConverter.GetBytes(AdditionalDamageLongRange));
        buffer.AddRange(BitConverter.GetBytes(MultiplierDamageLongRange));

        buffer.AddRange(BitConverter.GetBytes(AdditionalHealth));
        buffer.AddRange(BitConverter.GetBytes(MultiplierHealth));

        buffer.AddRange(BitConverter.GetBytes(AdditionalRegeneration));
        buffer.AddRange(BitConverter.GetBytes(MultiplierRegeneration));

        buffer.AddRange(BitConverter.GetBytes(AdditionalProtection));
        buffer.AddRange(BitConverter.GetBytes(MultiplierProtection));

        return buffer.ToArray();
    }

    /// <summary>
    /// Reads 48 bytes from start in the order Serialize writes them, and the buffer must hold at
    /// least start + 48 bytes or BitConverter throws. For example, with start = 10,
    /// MultiplierHealth is read at 10 + 28 = 38.
    /// </summary>
    public static CharacterAbilities Deserialize(byte[] buffer, int start)
    {
        var item = new CharacterAbilities();
        int index = 0;

        item.AdditionalMovementSpeed = BitConverter.ToInt32(buffer, index + start);
        index += 4;
        item.MultiplierMovementSpeed = BitConverter.ToSingle(buffer, index + start);
        index += 4;

        item.AdditionalDamageShortRange = BitConverter.ToInt32(buffer, index + start);
        index += 4;
        item.MultiplierDamageShortRange = BitConverter.ToSingle(buffer, index + start);
        index += 4;

        item.AdditionalDamageLongRange = BitConverter.ToInt32(buffer, index + start);
        index += 4;
        item.MultiplierDamageLongRange = BitConverter.ToSingle(buffer, index + start);
        index += 4;

        item.AdditionalHealth = BitConverter.ToInt32(buffer, index + start);
        index += 4;
        item.MultiplierHealth = BitConverter.ToSingle(buffer, index + start);
        index += 4;

        item.AdditionalRegeneration = BitConverter.ToInt32(buffer, index + start);
        index += 4;
        item.MultiplierRegeneration = BitConverter.ToSingle(buffer, index + start);
        index += 4;

        item.AdditionalProtection = BitConverter.ToInt32(buffer, index + start);
        index += 4;
        item.MultiplierProtection = BitConverter.ToSingle(buffer, index + start);
        index += 4;

        return item;
    }

    /// <summary>
    /// Adds the integer bonuses and multiplies the multipliers. For example, bonuses 5 and 3 give
    /// 8, and multipliers 1.2 and 1.5 give 1.8. Neither operand is changed, and the result is a new
    /// instance.
    /// </summary>
    public static CharacterAbilities operator +(CharacterAbilities a, CharacterAbilities b)
    {
        return new CharacterAbilities()
        {
            AdditionalMovementSpeed = a.AdditionalMovementSpeed + b.AdditionalMovementSpeed,
            MultiplierMovementSpeed = a.MultiplierMovementSpeed * b.MultiplierMovementSpeed,

            AdditionalDamageShortRange = a.AdditionalDamageShortRange + b.AdditionalDamageShortRange,
            MultiplierDamageShortRange = a.MultiplierDamageShortRange * b.MultiplierDamageShortRange,

            AdditionalDamageLongRange = a.AdditionalDamageLongRange + b.AdditionalDamageLongRange,
            MultiplierDamageLongRange = a.MultiplierDamageLongRange * b.MultiplierDamageLongRange,

            AdditionalHealth = a.AdditionalHealth + b.AdditionalHealth,
            MultiplierHealth = a.MultiplierHealth * b.MultiplierHealth,

            AdditionalRegeneration = a.AdditionalRegeneration + b.AdditionalRegeneration,
            MultiplierRegeneration = a.MultiplierRegeneration * b.MultiplierRegeneration,

            AdditionalProtection = a.AdditionalProtection + b.AdditionalProtection,
            MultiplierProtection = a.MultiplierProtection * b.MultiplierProtection,
        };
    }
}
