/*
 * Checks that Encryption round-trips text and registration keys, and that EncryptRegKey gives the
 * same output for the same input. For input that was never encrypted, Decrypt and DecryptRegKey
 * return an empty string, while DecryptTrialKey throws a CryptographicException.
 */
using System;
using System.Security.Cryptography;
using Xunit;

namespace MailWasherPro.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void EncryptedTextDecryptsBack()
        {
            Assert.Equal("pass wörd", Encryption.Decrypt(Encryption.Encrypt("pass wörd")));
            Assert.Equal("ABCD-EFGH-IJKL", Encryption.DecryptRegKey(Encryption.EncryptRegKey("ABCD-EFGH-IJKL")));
            // VersionAndRegistration compares the stored key with EncryptRegKey of a known key.
            Assert.Equal(Encryption.EncryptRegKey("XXXX-XXXX-XXXX"), Encryption.EncryptRegKey("XXXX-XXXX-XXXX"));
        }

        [Fact]
        public void TextNeverEncryptedGivesTheFailureAnswer()
        {
            byte[] altered = Convert.FromBase64String(Encryption.Encrypt("secret"));
            // Flipping one bit of byte 20 gives tampered ciphertext; this needs the encrypted text
            // to be at least 21 bytes long.
            altered[20] ^= 1;
            // The inputs are empty text, text that is not Base64, a short Base64 string, and the
            // tampered ciphertext.
            foreach (string text in new[] { "", "plain text", "QUJDRA==", Convert.ToBase64String(altered) })
            {
                // The callers test for an empty result; RegistrationStatus catches the throw.
                Assert.Equal("", Encryption.Decrypt(text));
                Assert.Equal("", Encryption.DecryptRegKey(text));
                Assert.ThrowsAny<CryptographicException>(() => Encryption.DecryptTrialKey(text));
            }
        }
    }
}
