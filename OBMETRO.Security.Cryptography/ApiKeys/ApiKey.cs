using System;
using System.Text;
using OBMETRO.Security.Cryptography.Hashing;
using OBMETRO.Security.Cryptography.KeyGeneration;

namespace OBMETRO.Security.Cryptography.ApiKeys
{
    /// <summary>
    ///   Defines a means of representing an authenticated user or device.
    /// </summary>
    /// <remarks>
    ///   The intent here is not to create registered API Keys, but instead to create
    ///   valid API keys that could be offline verified without the need for a static secret
    ///   or a DB connection to the known list of keys.
    /// 
    ///   The long version of the key is made of 3 pieces
    ///     - Public Portion First Half
    ///       A truncated substring of the SHA2 hash of arbitrary data known to or assigned to the key user
    ///     - Public Portion Second Half
    ///       A truly random sequence of bytes,
    ///       100% random, no indications of your users/clients/customers
    ///     - Secret Portion
    ///       A truncated substring of the SHA2 hash of the prior 2 items, filling a fixed size. Let's refer to this as the signature
    /// </remarks>
    public static class ApiKey
    {
        private const int hashSubStringStartIndex = 23;

        public static string Create()
        {
            var result = new StringBuilder();
            result.Append(Keygen.CreateNew64BitKey().ToHex());
            result.Append(Keygen.CreateNew128BitKey().ToHex());
            result.Append(result.ToString().ToShortHash());
            return result.ToString();
        }

        public static string Create(string userIdentifier)
        {
            var result = new StringBuilder();
            result.Append(userIdentifier.ToShortHash());
            result.Append(Keygen.CreateNew128BitKey().ToHex());
            result.Append(result.ToString().ToShortHash());
            return result.ToString();
        }

        public static string Create(IFormattable userIdentifier)
        {
            return Create(userIdentifier.ToString());
        }

        public static bool Validate(string apiKey)
        {
            if (apiKey == null || apiKey.Length < 64)
            {
                return false;
            }
            var nonHashData = apiKey.Substring(0, 48);

            return IsHashMatch(apiKey.Substring(48, 16), nonHashData);
        }

        public static bool Validate(string apiKey, string userIdentifier)
        {

            if (apiKey == null || apiKey.Length < 64)
            {
                return false;
            }
            return IsHashMatch(apiKey.Substring(0, 16), userIdentifier) && Validate(apiKey);
        }
        
        public static bool Validate(string apiKey, IFormattable userIdentifier)
        {
            return Validate(apiKey, userIdentifier.ToString());
        }

        private static bool IsHashMatch(string signature,  string data)
        {
            return signature == data.ToShortHash();
        }

        private static string ToShortHash(this string str)
        {
            return SHA2.SHA256(Encoding.ASCII.GetBytes(str)).Substring(hashSubStringStartIndex, 16);
        }
    }
}
