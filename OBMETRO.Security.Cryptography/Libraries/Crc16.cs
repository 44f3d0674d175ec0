/*
 * Computes a 16-bit reflected CRC a byte at a time. The constructor builds a 256-entry table once
 * for each instance, and ComputeChecksum folds each byte in through that table, starting from
 * zero.
 */
namespace OBMETRO.Security.Cryptography.Libraries
{
    /// <summary>
    ///   The common CRC-16 (polynomial 0x8005, reflected, starting at zero).
    /// </summary>
    internal class Crc16
    {
        /// <summary>
        /// 0xA001 is 0x8005 with its 16 bits reversed, which the low-bit-first form needs.
        /// </summary>
        private const ushort polynomial = 0xA001;
        private readonly ushort[] table = new ushort[256];

        public Crc16()
        {
            for (ushort i = 0; i < table.Length; ++i)
            {
                ushort value = i;
                for (int j = 0; j < 8; ++j)
                {
                    value = (value & 1) != 0 ? (ushort)((value >> 1) ^ polynomial) : (ushort)(value >> 1);
                }
                table[i] = value;
            }
        }

        public ushort ComputeChecksum(byte[] bytes)
        {
            ushort crc = 0;
            foreach (byte b in bytes)
            {
                crc = (ushort)((crc >> 8) ^ table[(byte)(crc ^ b)]);
            }
            return crc;
        }
    }
}
