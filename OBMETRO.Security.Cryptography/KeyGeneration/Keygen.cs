using System.Security.Cryptography;

namespace OBMETRO.Security.Cryptography.KeyGeneration
{
    /// <summary>
    ///   Creates keys from a cryptographically strong random number generator.
    /// </summary>
    public static class Keygen
    {
        /// <summary>
        ///   A random key of 8 bytes.
        /// </summary>
        public static byte[] CreateNew64BitKey()
        {
            return CreateNewKey(8);
        }

        /// <summary>
        ///   A random key of 16 bytes.
        /// </summary>
        public static byte[] CreateNew128BitKey()
        {
            return CreateNewKey(16);
        }

        private static byte[] CreateNewKey(int length)
        {
            var key = new byte[length];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(key);
            }
            return key;
        }
    }
}
