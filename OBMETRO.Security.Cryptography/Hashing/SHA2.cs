namespace OBMETRO.Security.Cryptography.Hashing
{
    /// <summary>
    ///   Hashes of the SHA-2 family, given as hex strings.
    /// </summary>
    public static class SHA2
    {
        /// <summary>
        ///   The SHA-256 hash of the bytes as 64 lowercase hex digits.
        /// </summary>
        public static string SHA256(byte[] bytes)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return sha.ComputeHash(bytes).ToHex();
            }
        }
    }
}
