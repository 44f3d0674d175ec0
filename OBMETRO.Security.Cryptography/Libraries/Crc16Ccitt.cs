/*
 * Computes a 16-bit CRC most significant bit first. The constructor stores the start value and
 * builds a 256-entry table, and ComputeChecksum shifts each byte in through that table.
 */
namespace OBMETRO.Security.Cryptography.Libraries
{
    /// <summary>
    ///   CRC-16-CCITT (polynomial 0x1021, not reflected) from a chosen start value.
    /// </summary>
    internal class Crc16Ccitt
    {
        private const ushort polynomial = 0x1021;
        private readonly ushort[] table = new ushort[256];
        private readonly ushort initialValue;

        public Crc16Ccitt(InitialCrcValue initialValue)
        {
            this.initialValue = (ushort)initialValue;
            for (int i = 0; i < table.Length; ++i)
            {
                ushort value = 0;
                // The table index is placed in the high byte, so each entry is the CRC of that
                // byte shifted in from the top.
                ushort a = (ushort)(i << 8);
                for (int j = 0; j < 8; ++j)
                {
                    value = ((value ^ a) & 0x8000) != 0 ? (ushort)((value << 1) ^ polynomial) : (ushort)(value << 1);
                    a <<= 1;
                }
                table[i] = value;
            }
        }

        public ushort ComputeChecksum(byte[] bytes)
        {
            // Empty input returns the start value unchanged.
            ushort crc = initialValue;
            foreach (byte b in bytes)
            {
                crc = (ushort)((crc << 8) ^ table[(crc >> 8) ^ b]);
            }
            return crc;
        }
    }
}
