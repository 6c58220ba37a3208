using System;

namespace DrasaRio
{
    public class CRC32
    {
        private const UInt32 polinomial = 0xEDB88320;

        public UInt32 Value { get; private set; }

        public CRC32()
        {
            Reset();
        }

        public UInt32 Update(byte[] p_data, UInt32 size)
        {
            // Undo the previous final inversion so successive calls extend one running checksum;
            // after Reset the register starts at all ones.
            Value = ~Value;

            for (UInt32 i = 0; i < size; i++)
            {
                Value ^= p_data[i];

                for (UInt32 j = 8; j > 0; j--)
                {
                    // Zero minus the low bit is an all-ones mask when that bit is 1, so the
                    // polynomial is XORed in only then.
                    Value = (Value >> 1) ^ (polinomial & (0 - ((Value) & 1)));
                }
            }

            Value = ~Value;

            return Value;
        }

        public UInt32 Update(byte[] data)
        {
            return Update(data, (UInt32)data.Length);
        }

        public void Reset()
        {
            Value = 0;
        }
    }
}
