namespace Basics {
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Helpers for RSA keys held as XML strings.
    /// </summary>
    public static class DigitalSignature {

        /// <summary>
        /// Gets the public part of an RSA key given as XML (with or without its private part).
        /// </summary>
        public static string ToPublicKey(string KeyXml) {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(KeyXml);
                return rsa.ToXmlString(false);
            }
        }

        /// <summary>
        /// Gets a short pattern that identifies a key: the SHA-256 hash of its text as hexadecimal
        /// bytes joined by '-', for example "3F-A0-...".
        /// </summary>
        public static string ToPrivateBytePattern(string Key) {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Key)));
        }
    }
}
