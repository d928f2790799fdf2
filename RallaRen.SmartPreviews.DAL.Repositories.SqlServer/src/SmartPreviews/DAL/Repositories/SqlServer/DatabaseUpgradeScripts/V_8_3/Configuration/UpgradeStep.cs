/*
 * Re-encrypts stored connection strings during an upgrade. Every ConnectionString in
 * ContentSourcePreviewMapping and the UserProfilesDatabaseConnectionString value in
 * LongitudeConfigurations is decrypted with the legacy Rijndael scheme and encrypted again with
 * MultiServerEncryptor. Both passes share one open connection. The first pass loads the whole
 * table into a DataTable, rewrites the rows in memory and lets SqlCommandBuilder generate the
 * update commands. The second pass reads one value and then reuses the same command for its
 * UPDATE. All decryption goes through TryDecrypt, which returns its input unchanged on failure, so
 * a value that is not in the legacy format is encrypted as it stands.
 */
using RallaRen.SmartPreviews.DAL.Repositories.Management;
using SmartPreview.Common.Security;
using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;

namespace RallaRen.SmartPreviews.DAL.Repositories.SqlServer.DatabaseUpgradeScripts.V_8_3.Configuration
{
    internal class UpgradeStep : IUpgradeStep
    {
        public void Perform(string connectionString)
        {
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM ContentSourcePreviewMapping";

                    using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                    {
                        // The builder derives the UPDATE statements that adapter.Update runs from
                        // the SELECT. It has to stay alive until Update has finished.
                        using (var cmdBldr = new SqlCommandBuilder(adapter))
                        {
                            DataTable dt = new DataTable();
                            adapter.Fill(dt);

                            // This marks ContentSourceId as the key of the in-memory table.
                            // Duplicate values in that column would make this assignment throw.
                            dt.PrimaryKey = new DataColumn[] { dt.Columns["ContentSourceId"] };

                            foreach (DataRow row in dt.Rows)
                            {
                                // The cast throws on a NULL ConnectionString.
                                var encrypted = (string)row["ConnectionString"];
                                // If legacy decryption fails, the text stays as it was and is then
                                // encrypted with the new scheme.
                                encrypted = LegacyMultiServerEncryptor.TryDecrypt(encrypted);
                                row["ConnectionString"] = MultiServerEncryptor.Encrypt(encrypted);
                            }

                            // Only rows modified in the loop are written back, using the commands
                            // built by SqlCommandBuilder.
                            adapter.Update(dt);
                        }
                    }
                }

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT ParameterValue FROM LongitudeConfigurations WHERE ParameterName = 'UserProfilesDatabaseConnectionString'";

                    // The "as string" cast turns both a missing row and a NULL value into null,
                    // and the next check skips both.
                    string encrypted = cmd.ExecuteScalar() as string;

                    if (!string.IsNullOrEmpty(encrypted))
                    {

                        encrypted = LegacyMultiServerEncryptor.TryDecrypt(encrypted);

                        // The command object is reused: the UPDATE text replaces the SELECT, and
                        // its parameter is added only now.
                        cmd.CommandText = "UPDATE LongitudeConfigurations SET ParameterValue = @parameterValue WHERE ParameterName = 'UserProfilesDatabaseConnectionString'";
                        cmd.Parameters.AddWithValue("@parameterValue", MultiServerEncryptor.Encrypt(encrypted));

                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Reads the legacy format, which is base64 text whose bytes hold a 4-byte length, that
        /// many IV bytes, and then the ciphertext. The key is derived with Rfc2898DeriveBytes from
        /// the shared secret and a fixed ASCII salt.
        /// </summary>
        private class LegacyMultiServerEncryptor
        {
            private const string DefaultKey = "<legacy-multiserver-key>";

            ///<summary>Salt used for encrypting anything with Rijndael.</summary>
            private static byte[] _salt = UTF8Encoding.ASCII.GetBytes("Add a app specific salt here");

            /// <summary>
            /// Decrypt the given cipherText using the given key. 
            /// Return the original plaintext string.
            /// </summary>
            public static string Decrypt(string cipherText, string sharedSecret = DefaultKey)
            {
                // Empty or null input returns an empty string without any decryption.
                if (string.IsNullOrEmpty(cipherText))
                    return "";

                if (string.IsNullOrEmpty(sharedSecret))
                    throw new ArgumentNullException("sharedSecret");

                // The algorithm is declared outside the try so the finally block can clear it.
                RijndaelManaged aesAlg = null;
                String plaintext = null;

                try
                {
                    //generate the key from the shared secret and the salt
                    Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(sharedSecret, _salt);

                    //Create a RijndaelManaged object
                    // with the specified key and IV.
                    using (MemoryStream msDecrypt = new MemoryStream(Convert.FromBase64String(cipherText)))
                    {
                        aesAlg = new RijndaelManaged();
                        // RijndaelManaged defaults to a 256-bit key, so 32 bytes are taken from
                        // the derived-key generator.
                        aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
                        // Get the initialization vector from the encrypted stream
                        aesAlg.IV = ReadByteArray(msDecrypt);
                        //Create a decrytor to perform the stream transform.
                        ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                        // The CryptoStream continues reading msDecrypt from the current position.
                        // ReadByteArray must therefore run first so that the IV prefix is skipped.
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            {
                                plaintext = srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }
                finally
                {
                    // Clear releases the key material even when decryption throws.
                    if (aesAlg != null)
                        aesAlg.Clear();
                }

                return plaintext;
            }

            /// <summary>
            /// Reads a length-prefixed byte array. For example, the prefix bytes 10 00 00 00 read
            /// as 16 on a little-endian machine, so the next 16 bytes are returned.
            /// </summary>
            private static byte[] ReadByteArray(Stream s)
            {
                byte[] rawLength = new byte[sizeof(int)];
                // A stream shorter than four bytes cannot hold the length prefix.
                if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
                {
                    throw new SystemException("Stream did not contain properly formatted byte array");
                }

                // BitConverter uses the machine's byte order. A negative length makes the array
                // allocation throw.
                byte[] buffer = new byte[BitConverter.ToInt32(rawLength, 0)];
                // The stream must hold at least the declared number of bytes after the prefix.
                if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
                {
                    throw new SystemException("Did not read byte array properly");
                }

                return buffer;
            }

            /// <summary>
            /// Always decrypts with the default key and never throws.
            /// </summary>
            public static string TryDecrypt(string text)
            {
                try
                {
                    return Decrypt(text, DefaultKey);
                }
                catch
                {
                    // Any failure, such as bad base64, a bad length or a padding error, gives back
                    // the original text.
                    return text;
                }
            }
        }
    }
}
