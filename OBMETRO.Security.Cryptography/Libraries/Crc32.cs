/*
 * Computes the reflected CRC-32 as a HashAlgorithm. HashCore feeds bytes through a table that all
 * instances share, Initialize resets the running value, and HashFinal inverts the value and gives
 * it as four bytes.
 */
using System.Security.Cryptography;

namespace OBMETRO.Security.Cryptography.Libraries
{
    /// <summary>
    ///   The IEEE 802.3 CRC-32 as a hash algorithm; the hash is the checksum's four bytes, most
    ///   significant first.
    /// </summary>
    internal class Crc32 : HashAlgorithm
    {
        private const uint polynomial = 0xEDB88320;
        private static readonly uint[] table = CreateTable();
        private uint crc;

        public Crc32()
        {
            HashSizeValue = 32;
            // The running value must start at all ones before the first HashCore.
            Initialize();
        }

        public override void Initialize()
        {
            crc = 0xFFFFFFFF;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            // Walks only the given slice, from ibStart for cbSize bytes.
            for (int i = ibStart; i < ibStart + cbSize; ++i)
            {
                crc = (crc >> 8) ^ table[(byte)(crc ^ array[i])];
            }
        }

        protected override byte[] HashFinal()
        {
            // The final XOR with all ones turns empty input's 0xFFFFFFFF into 0, which gives the
            // hash 00 00 00 00.
            uint result = ~crc;
            return new[] { (byte)(result >> 24), (byte)(result >> 16), (byte)(result >> 8), (byte)result };
        }

        private static uint[] CreateTable()
        {
            var result = new uint[256];
            for (uint i = 0; i < result.Length; ++i)
            {
                uint value = i;
                for (int j = 0; j < 8; ++j)
                {
                    value = (value & 1) != 0 ? (value >> 1) ^ polynomial : value >> 1;
                }
                result[i] = value;
            }
            return result;
        }
    }
}
