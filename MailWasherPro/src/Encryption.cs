using System;
using System.Security.Cryptography;
using System.Text;

namespace MailWasherPro
{
    /// <summary>
    /// The program's own reversible cipher for the secrets it stores: account passwords, OAuth
    /// tokens, sync ids and the licence key file. Text is AES-encrypted under a fixed application
    /// key, sealed with an HMAC and Base64-encoded. The Decrypt methods give back only text these
    /// methods encrypted. The uninstall feedback program compiles this same file.
    /// </summary>
    public static class Encryption
    {
        private const int IVLength = 16;
        private const int TagLength = 32;

        private static readonly byte[] CipherKey = DeriveKey("cipher");
        private static readonly byte[] MacKey = DeriveKey("mac");

        /// <summary>
        /// Encrypts under a fresh random IV, so the same text encrypts differently each time.
        /// </summary>
        public static string Encrypt(string text)
        {
            byte[] iv = new byte[IVLength];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(iv);
            }
            return Seal(iv, text);
        }

        /// <summary>
        /// Returns an empty string for text these methods did not encrypt.
        /// </summary>
        public static string Decrypt(string text)
        {
            return Open(text) ?? string.Empty;
        }

        /// <summary>
        /// Encrypts deterministically (the IV comes from the key's HMAC), so a stored key can be
        /// compared with EncryptRegKey of a known key.
        /// </summary>
        public static string EncryptRegKey(string key)
        {
            byte[] iv = new byte[IVLength];
            using (HMACSHA256 hmac = new HMACSHA256(MacKey))
            {
                Array.Copy(hmac.ComputeHash(Encoding.UTF8.GetBytes(key)), iv, IVLength);
            }
            return Seal(iv, key);
        }

        /// <summary>
        /// Returns an empty string for text these methods did not encrypt.
        /// </summary>
        public static string DecryptRegKey(string text)
        {
            return Open(text) ?? string.Empty;
        }

        /// <summary>
        /// Throws for text these methods did not encrypt: its caller opens the decrypted link and
        /// falls back when this throws.
        /// </summary>
        public static string DecryptTrialKey(string text)
        {
            return Open(text) ?? throw new CryptographicException("The text was not encrypted by this program.");
        }

        private static byte[] DeriveKey(string purpose)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes("MailWasherPro.Encryption." + purpose));
            }
        }

        // Layout: IV, AES-CBC cipher text, HMAC-SHA256 of both.
        private static string Seal(byte[] iv, string text)
        {
            byte[] plain = Encoding.UTF8.GetBytes(text);
            byte[] cipher;
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(CipherKey, iv))
            {
                cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            }
            byte[] data = new byte[IVLength + cipher.Length + TagLength];
            iv.CopyTo(data, 0);
            cipher.CopyTo(data, IVLength);
            using (HMACSHA256 hmac = new HMACSHA256(MacKey))
            {
                hmac.ComputeHash(data, 0, IVLength + cipher.Length).CopyTo(data, IVLength + cipher.Length);
            }
            return Convert.ToBase64String(data);
        }

        // Null when the text is not Base64 or its HMAC does not match.
        private static string Open(string text)
        {
            byte[] data;
            try
            {
                data = Convert.FromBase64String(text ?? string.Empty);
            }
            catch (FormatException)
            {
                return null;
            }
            int cipherLength = data.Length - IVLength - TagLength;
            if (cipherLength < 16 || cipherLength % 16 != 0)
            {
                return null;
            }
            byte[] tag;
            using (HMACSHA256 hmac = new HMACSHA256(MacKey))
            {
                tag = hmac.ComputeHash(data, 0, IVLength + cipherLength);
            }
            int difference = 0;
            for (int i = 0; i < TagLength; i++)
            {
                difference |= tag[i] ^ data[IVLength + cipherLength + i];
            }
            if (difference != 0)
            {
                return null;
            }
            byte[] iv = new byte[IVLength];
            Array.Copy(data, iv, IVLength);
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(CipherKey, iv))
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, IVLength, cipherLength));
            }
        }
    }
}
