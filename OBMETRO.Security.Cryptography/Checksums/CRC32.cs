using OBMETRO.Security.Cryptography.Libraries;
namespace OBMETRO.Security.Cryptography.Checksums
{
    /// <summary>
    ///   An implementation of the checksum variant of the cyclical redundancy check error detection method
    ///   that conforms to the IEEE 802.3 standard. (aka the standard used in Ethernet, and Serial ATA.)
    /// </summary>
    public static class CRC32
    {
        public static string ComputeChecksum(byte[] bytes)
        {
            // Unlike CRC16, the result is text produced by ToHex, not a number; each call disposes
            // its Crc32.
            using (var crc32 = new Crc32())
            {
                return crc32.ComputeHash(bytes).ToHex();  
            }
        }
    }
}
