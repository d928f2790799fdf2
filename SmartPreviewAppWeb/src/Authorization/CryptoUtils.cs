using System;
using System.Security.Cryptography;
using System.Text;

namespace SmartPreviewAppWeb.Authorization
{
    /// <summary>
    /// AES (CBC) encryption of the security header: key given base64, IV as its 16 characters.
    /// </summary>
    public static class CryptoUtils
    {
        public static string Encrypt(string plainText, string key, string iv)
        {
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(Convert.FromBase64String(key), Encoding.UTF8.GetBytes(iv)))
            {
                var data = Encoding.UTF8.GetBytes(plainText);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
