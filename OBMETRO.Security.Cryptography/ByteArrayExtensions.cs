using System.Text;

namespace OBMETRO.Security.Cryptography
{
    /// <summary>
    ///   Conversions of byte arrays to text.
    /// </summary>
    public static class ByteArrayExtensions
    {
        /// <summary>
        ///   Two lowercase hex digits a byte, with no separators.
        /// </summary>
        public static string ToHex(this byte[] bytes)
        {
            var result = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                result.Append(b.ToString("x2"));
            }
            return result.ToString();
        }
    }
}
