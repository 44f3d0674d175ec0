using System.ComponentModel.DataAnnotations;
using OBMETRO.Security.Cryptography.Libraries;

namespace OBMETRO.Security.Cryptography.Checksums
{
    /// <summary>
    ///   An implementation of the checksum variant of the cyclical redundancy check error detection method.
    /// </summary>
    public static class CRC16
    {
        public static ushort ComputeChecksum(byte[] bytes)
        {
            var crc = new Crc16();
            return crc.ComputeChecksum(bytes);
        }

        /// <summary>
        /// Seeds the register with 0xFFFF (NonZero1), so the same bytes give a different checksum
        /// than a Zeros or NonZero2 seed.
        /// </summary>
        public static ushort ComputeChecksumCcitt(byte[] bytes)
        {
            var crc16Ccitt = new Crc16Ccitt(InitialCrcValue.NonZero1);
            return crc16Ccitt.ComputeChecksum(bytes);
        }

    }
}
