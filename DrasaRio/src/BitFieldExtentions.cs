/*
 * Packs structs marked with IBitField into a uint and back, using reflection over their public
 * properties that carry BitFieldInfoAttribute, each property holding Length bits starting at bit
 * Offset. ToUInt32 masks each property value and ORs it in at its offset. CreateBitField shifts
 * and masks the uint for each property and converts that piece to the property's type.
 * ToBinaryString prints the packed value at a width taken from BitFieldNumberOfBitsAttribute on
 * the type.
 */
using System;
using System.Reflection;
using System.Text;

public static class BitFieldExtentions
{
    public static uint ToUInt32(this IBitField obj)
    {
        uint result = 0u;

        foreach (PropertyInfo property in obj.GetType().GetProperties()) {
            var info = property.GetCustomAttribute(typeof(BitFieldInfoAttribute)) as BitFieldInfoAttribute;
            if (info == null)
                continue;

            // Builds a mask of Length low bits; e.g. Offset 3 and Length 2 give mask 0b11, so a
            // value of 5 contributes (5 & 3) << 3 = 8.
            uint mask = 0u;
            for (byte bit = 0; bit < info.Length; bit++) {
                mask |= 1u << bit;
            }

            // Convert.ToUInt32 throws OverflowException for negative values of signed property
            // types.
            uint fieldValue = Convert.ToUInt32(property.GetValue(obj));
            result |= (fieldValue & mask) << info.Offset;
        }

        return result;
    }

    public static T CreateBitField<T>(uint value) where T : struct
    {
        // The struct is boxed so that SetValue changes this one object; setting properties on an
        // unboxed struct would change a copy.
        object boxed = Activator.CreateInstance<T>();

        foreach (PropertyInfo property in boxed.GetType().GetProperties()) {
            var info = property.GetCustomAttribute(typeof(BitFieldInfoAttribute)) as BitFieldInfoAttribute;
            if (info == null)
                continue;

            uint mask = (uint)Math.Pow(2, info.Length) - 1u;
            // Example: value 0xB0, Offset 4 and Length 4 give (0xB0 >> 4) & 0xF = 11, which is
            // then converted to the property's type.
            object fieldValue = Convert.ChangeType((value >> info.Offset) & mask, property.PropertyType);
            property.SetValue(boxed, fieldValue);
        }

        return (T)boxed;
    }

    public static string ToBinaryString(this IBitField obj)
    {
        var bitsInfo = obj.GetType().GetCustomAttribute(typeof(BitFieldNumberOfBitsAttribute)) as BitFieldNumberOfBitsAttribute;
        if (bitsInfo == null) {
            throw new Exception(string.Format("The attribute 'BitFieldNumberOfBitsAttribute' has to be \n            added to the struct '{0}'.", obj.GetType().Name));
        }

        var builder = new StringBuilder(bitsInfo.BitCount);
        // Held as a ulong so that shifts up to bit 63 are valid; bits above 31 always print as 0.
        // BitCount 4 and value 5 give "0101".
        ulong bits = ToUInt32(obj);

        for (int position = bitsInfo.BitCount - 1; position >= 0; position--) {
            builder.Append((bits & (1UL << position)) > 0UL ? "1" : "0");
        }

        return builder.ToString();
    }
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
public sealed class BitFieldInfoAttribute : Attribute
{
    public BitFieldInfoAttribute(byte offset, byte length)
    {
        Offset = offset;
        Length = length;
    }

    public byte Offset { get; private set; }

    public byte Length { get; private set; }
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false)]
public sealed class BitFieldNumberOfBitsAttribute : Attribute
{
    public BitFieldNumberOfBitsAttribute(byte bitCount)
    {
        if (bitCount < 1 || bitCount > 64) {
            throw new ArgumentOutOfRangeException(nameof(bitCount), bitCount, "The number of bits must be between 1 and 64.");
        }

        BitCount = bitCount;
    }

    public byte BitCount { get; private set; }
}

// Marks a struct whose [BitFieldInfo] properties pack into one uint.
public interface IBitField
{
}
