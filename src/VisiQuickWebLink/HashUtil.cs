using System.Security.Cryptography;
using System.Text;

namespace VisiQuickWebLink
{
    /// <summary>
    /// Hashing for the stored IdentifierHash, so that a config can hold the link identifier
    /// without its plain text.
    /// </summary>
    public static class HashUtil
    {
        /// <summary>
        /// The same constant-time comparison that guards the admin token; an empty side never
        /// matches.
        /// </summary>
        public static bool FixedTimeEquals(string left, string right)
        {
            return WebLinkHttpServer.FixedTimeEquals(left, right);
        }

        public static string Sha256Hex(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                StringBuilder hex = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    hex.Append(hash[i].ToString("x2"));
                }
                return hex.ToString();
            }
        }

        /// <summary>
        /// Trimmed and upper-cased first, so that a stored hash matches as case-insensitively as
        /// a plain LinkIdentifier does.
        /// </summary>
        public static string Sha256IdentifierHex(string identifier)
        {
            return Sha256Hex((identifier ?? "").Trim().ToUpperInvariant());
        }
    }
}
