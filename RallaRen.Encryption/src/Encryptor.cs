/*
 * Encrypts and decrypts strings with Rijndael, using a key derived by PBKDF2 from two values read
 * from environment variables. The random IV is packed into the output, so decrypting needs only
 * the text and the same two variables. Encrypt and Decrypt each check IsConfigured, derive the key
 * from EncryptionKey and SaltBytes, and wrap any failure in a generic exception. The Try variants
 * turn those exceptions into a false result. The key and salt strings are cached in static fields
 * after their first non-empty lookup, so every call in a process shares them.
 */
namespace RallaRen.Encryption
{
   using System;
   using System.Security.Cryptography;
   using System.IO;
   using System.Text;

   /// <summary>
   /// This class is used to encrypt and decrypt passwords in a strong encryption (requires
   /// the encryption key and salt environment variables to be set on the target machine).
   /// Modifying this class might break the product decryption functionality.
   /// </summary>
   public class Encryptor
   {
      private static readonly string BAISecurityEncriptionKeyEnvironmentVariableName = "RallaRenSecurityEncriptionKey";
      private static readonly string BAISecuritySaltKeyEnvironmentVariableName = "RallaRenSecuritySaltKey";
      private static readonly string EncryptionNotSetErrorMessage = "Input string is not encrypted/decrypted. Make sure the encryption environment variables (RallaRenSecurityEncriptionKey; RallaRenSecuritySaltKey) are set up according to the product configuration instructions.";
      private static readonly string GenericEncryptionErrorMessage = "Encryption / Decryption failed for input string. Make sure the encryption environment variables (RallaRenSecurityEncriptionKey; RallaRenSecuritySaltKey) are set up according to the product configuration instructions. Also, in case of keys change or upgrading from older versions, you might have to re-ender your configuration passwords according to product setup instruction.";
      /// <summary>
      /// Holds the first non-empty key value. While it stays null or empty, each access of
      /// EncryptionKey repeats the environment lookup.
      /// </summary>
      private static string _encryptionKey;
      private static string _saltKey;

      public static string Encrypt(string textToEncrypt)
      {
         // Empty input is rejected here as well as null, before any configuration check.
         if (string.IsNullOrEmpty(textToEncrypt))
         {
            throw new ArgumentNullException("textToEncrypt");
         }

         if (!IsConfigured)
         {
            throw new Exception(EncryptionNotSetErrorMessage);
         }

         string encryptedText = null;
         RijndaelManaged rijndaelManaged = null;
         Rfc2898DeriveBytes rfc2898DeriveBytes = null;
         ICryptoTransform encryptor = null;

         try
         {
            // The same password and salt give the same derived bytes, which is what lets Decrypt
            // rebuild this key. A salt under 8 bytes makes this constructor throw, and that
            // surfaces as the generic error.
            rfc2898DeriveBytes = new Rfc2898DeriveBytes(EncryptionKey, SaltBytes);
            rijndaelManaged = new RijndaelManaged();
            // KeySize is in bits, so the default of 256 gives a 32-byte key.
            rijndaelManaged.Key = rfc2898DeriveBytes.GetBytes(rijndaelManaged.KeySize / 8);
            // Reading IV here yields a randomly generated vector, so two encryptions of the same
            // text produce different output.
            encryptor = rijndaelManaged.CreateEncryptor(rijndaelManaged.Key, rijndaelManaged.IV);

            using (var memoryStream = new MemoryStream())
            {
               // The output is laid out as a 4-byte IV length in the machine's byte order, then
               // the IV, then the ciphertext, and ReadByteArray in Decrypt parses the same prefix.
               // With the default 16-byte IV and a 5-character text padded to one 16-byte block,
               // the buffer is 4+16+16=36 bytes, or 48 Base64 characters.
               memoryStream.Write(BitConverter.GetBytes(rijndaelManaged.IV.Length), 0, 4);
               memoryStream.Write(rijndaelManaged.IV, 0, rijndaelManaged.IV.Length);

               using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
               {
                  using (var streamWriter = new StreamWriter(cryptoStream))
                  {
                     streamWriter.Write(textToEncrypt);
                  }
               }

               // ToArray runs only after the CryptoStream is disposed, because disposal writes the
               // final padded block; reading the buffer earlier would drop that block.
               encryptedText = Convert.ToBase64String(memoryStream.ToArray());
            }
         }
         catch (Exception ex)
         {
            // Any failure, including from key derivation or the streams, is rethrown with the
            // generic message and the original exception as the inner exception.
            throw new Exception(GenericEncryptionErrorMessage, ex);
         }
         finally
         {
            if (rijndaelManaged != null)
            {
               // Clear releases the algorithm object together with its key and IV.
               rijndaelManaged.Clear();
            }

            if (rfc2898DeriveBytes != null)
            {
               rfc2898DeriveBytes.Dispose();
            }

            if (encryptor != null)
            {
               encryptor.Dispose();
            }
         }

         return encryptedText;
      }

      public static bool TryEncrypt(string textToEncrypt, out string result)
      {
         try
         {
            // Every exception from Encrypt, including the argument and configuration checks, ends
            // as false with a null result.
            result = Encrypt(textToEncrypt);
            return true;
         }
         catch
         {
            // noop
         }

         result = null;
         return false;
      }

      public static string Decrypt(string encryptedText)
      {
         if (string.IsNullOrEmpty(encryptedText))
         {
            throw new ArgumentNullException("encryptedText");
         }

         if (!IsConfigured)
         {
            throw new Exception(EncryptionNotSetErrorMessage);
         }

         RijndaelManaged rijndaelManaged = null;
         Rfc2898DeriveBytes rfc2898DeriveBytes = null;
         ICryptoTransform decryptor = null;

         string decrypted = null;
         try
         {
            rfc2898DeriveBytes = new Rfc2898DeriveBytes(EncryptionKey, SaltBytes);

            // Input that is not valid Base64 throws here and is reported as the generic error.
            using (var memoryStream = new MemoryStream(Convert.FromBase64String(encryptedText)))
            {
               rijndaelManaged = new RijndaelManaged();
               rijndaelManaged.Key = rfc2898DeriveBytes.GetBytes(rijndaelManaged.KeySize / 8);
               // This must run before CreateDecryptor. It also advances the stream past the length
               // and IV header, so the CryptoStream starts reading at the ciphertext.
               rijndaelManaged.IV = ReadByteArray(memoryStream);
               decryptor = rijndaelManaged.CreateDecryptor(rijndaelManaged.Key, rijndaelManaged.IV);

               using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
               {
                  using (var streamReader = new StreamReader(cryptoStream))
                  {
                     // A key or salt that differs from the one used to encrypt usually fails here
                     // when the padding is removed, and it surfaces as the generic error.
                     decrypted = streamReader.ReadToEnd();
                  }
               }
            }
         }
         catch (Exception ex)
         {
            throw new Exception(GenericEncryptionErrorMessage, ex);
         }
         finally
         {
            if (rijndaelManaged != null)
            {
               rijndaelManaged.Clear();
            }

            if (rfc2898DeriveBytes != null)
            {
               rfc2898DeriveBytes.Dispose();
            }

            if (decryptor != null)
            {
               decryptor.Dispose();
            }
         }

         return decrypted;
      }

      public static bool TryDecrypt(string encryptedText, out string result)
      {
         try
         {
            // As with TryEncrypt, any exception, including empty input or missing configuration,
            // yields false and a null result.
            result = Decrypt(encryptedText);
            return true;
         }
         catch
         {
            // noop
         }

         result = null;
         return false;
      }

      public static bool IsConfigured
      {
         // Reading both values fills the caches on the first successful lookup.
         get { return !string.IsNullOrEmpty(EncryptionKey) && !string.IsNullOrEmpty(SaltKey); }
      }

      private static string EncryptionKey
      {
         get
         {
            if (string.IsNullOrEmpty(_encryptionKey))
            {
               _encryptionKey = GetEncryptionKeyFromEnvironmentVariable(BAISecurityEncriptionKeyEnvironmentVariableName);
            }

            return _encryptionKey;
         }
      }

      private static string SaltKey
      {
         get
         {
            if (string.IsNullOrEmpty(_saltKey))
            {
               _saltKey = GetEncryptionKeyFromEnvironmentVariable(BAISecuritySaltKeyEnvironmentVariableName);
            }

            return _saltKey;
         }
      }

      private static byte[] SaltBytes
      {
         get
         {
            if (string.IsNullOrEmpty(SaltKey))
            {
               return null;
            }

            // The salt string is encoded as ASCII, so every non-ASCII character maps to the same
            // replacement byte.
            return Encoding.ASCII.GetBytes(SaltKey);
         }
      }

      private static string GetEncryptionKeyFromEnvironmentVariable(string key)
      {
         // The lookup order is process scope, then user, then machine. The first non-empty value
         // wins, and null or empty comes back when none is set.
         var variable = Environment.GetEnvironmentVariable(key, EnvironmentVariableTarget.Process);
         if (string.IsNullOrEmpty(variable))
         {
            variable = Environment.GetEnvironmentVariable(key, EnvironmentVariableTarget.User);
         }

         if (string.IsNullOrEmpty(variable))
         {
            variable = Environment.GetEnvironmentVariable(key, EnvironmentVariableTarget.Machine);
         }

         return variable;
      }

      private static byte[] ReadByteArray(Stream s)
      {
         var rawLength = new byte[sizeof(int)];
         if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
         {
            throw new SystemException("Stream did not contain properly formatted byte array");
         }

         // The 4-byte prefix sets the buffer size; Encrypt writes 16 for the default IV.
         var buffer = new byte[BitConverter.ToInt32(rawLength, 0)];
         // A stream shorter than the stated length fails this check rather than returning a
         // partial IV.
         if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
         {
            throw new SystemException("Did not read byte array properly");
         }

         return buffer;
      }
   }
}
