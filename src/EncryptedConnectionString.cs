using System;
using System.Security.Cryptography;
using System.Text;

namespace Solvivia.Framework.Data
{
    /// <summary>
    /// A connection string protected for the current user: Base64 of
    /// ProtectedData.Protect(UTF-8 bytes, null, DataProtectionScope.CurrentUser).
    /// </summary>
    public class EncryptedConnectionString
    {
        private readonly string m_encrypted;

        public EncryptedConnectionString(string encrypted)
        {
            m_encrypted = encrypted;
        }

        /// <summary>The plain connection string.</summary>
        public override string ToString()
        {
            byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(m_encrypted), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
    }
}
