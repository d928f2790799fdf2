namespace SmartPreview.Common.Security
{
    /// <summary>
    /// Encrypts settings kept by one server (fetcher settings, certificate thumbprints, the
    /// configuration connection string). It is the same encryption as MultiServerEncryptor, keyed by
    /// the machine's encryption environment variables, so it hands on to it.
    /// </summary>
    public static class SingleServerEncryptor
    {
        public static string Encrypt(string plainText)
        {
            return MultiServerEncryptor.Encrypt(plainText);
        }

        public static string Decrypt(string cipherText)
        {
            return MultiServerEncryptor.Decrypt(cipherText);
        }
    }
}
