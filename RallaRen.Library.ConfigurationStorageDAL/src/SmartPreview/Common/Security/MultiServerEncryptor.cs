using RallaRen.Encryption;

namespace SmartPreview.Common.Security
{
    // Encrypts content source conn strings so they're safe to store in the config db.
    public class MultiServerEncryptor
    {
        /// <summary>
        /// Idempotent: a value that already decrypts is returned as is, so saving an encrypted
        /// value again never double-encrypts it. Null or empty gives an empty string.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return string.Empty;

            // If encryption key has not been set/updated, do not initiate encryption/decryption calls
            if (!Encryptor.IsConfigured)
                return plainText;

            // DB stored value might already be encrypted so we need to decrypt it first in order to know if plainText is a hashed value
            if (Encryptor.TryDecrypt(plainText, out _))
                return plainText;

            return Encryptor.Encrypt(plainText);
        }

        /// <summary>
        /// Null or empty gives an empty string. Plain values, and every value when no key is
        /// configured, pass through unchanged.
        /// </summary>
        public static string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                return string.Empty;

            // If encryption key has not been set/updated, do not initiate encryption/decryption calls
            if (!Encryptor.IsConfigured)
                return cipherText;

            // DB stored value might not be encrypted so we need to test if cipherText is actually encrypted before attempting to decrypt
            if (!Encryptor.TryDecrypt(cipherText, out _))
                return cipherText;

            // Decrypts a second time after the TryDecrypt check above; the test result is
            // discarded.
            return Encryptor.Decrypt(cipherText);
        }
    }
}
