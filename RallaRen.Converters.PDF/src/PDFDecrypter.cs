/*
 * Decrypts the strings and streams of an encrypted PDF under the standard security handler, using
 * an empty user password. The constructor reads the encryption dictionary and the first file
 * identifier, lets the StdCF crypt filter override revision and key length, then derives the file
 * key: MD5 and RC4 rounds for RC4 and AES-128 documents, or SHA-256 (plus the revision 6 hash
 * loop) and AES unwrapping of UE for AES-256. Callers must call UpdateObjKey with an object's
 * number and generation before DecryptByteArray on that object's data. UpdateObjKey replaces the
 * per-object key and the RC4 state or AES settings held in fields, and RC4 decryption advances
 * that shared state across calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RallaRen
{
    /// <summary>
    /// Per-object state (m_objKey, m_state, m_x, m_y, m_aesManaged, m_IvLength) is overwritten by
    /// every UpdateObjKey, so data from two objects cannot be decrypted interleaved on one
    /// instance.
    /// </summary>
    internal class PDFDecrypter
    {
        /// <summary>
        /// Key length in bits used when the dictionary has no Length entry; 40 / 8 gives a 5-byte
        /// file key.
        /// </summary>
        private const int DEFAULT_ENCRYPTION_KEY_LENGTH = 40;
        /// <summary>
        /// Serves as the MD5 digest size, the AES block and IV size, and the largest file key below
        /// revision 5.
        /// </summary>
        private const int DEFAULT_OBJKEY_LENGTH = 16;
        /// <summary>
        /// Revision values compared with m_encRevision; IsAES treats revision 4 and any revision of
        /// 5 or more as AES, and revisions 2 and 3 as RC4.
        /// </summary>
        private const int STANDARD_40 = 2;
        private const int STANDARD_128 = 3;
        private const int AES_128 = 4;
        private const int AES_256 = 5;
        /// <summary>
        /// Extra bytes appended to the file key before hashing an AES-128 object key: 5 object
        /// number and generation bytes plus the 4 SALT bytes.
        /// </summary>
        private const int AES_PADDING = 9;
        /// <summary>
        /// The 5 object number and generation bytes appended for RC4 object keys; also the fallback
        /// file key length when Length is under 8 bits.
        /// </summary>
        private const int RC4_PADDING = 5;

        /// <summary>
        /// Pads passwords to 32 bytes in both key derivations and is the expected result of
        /// decrypting U for revision 2.
        /// </summary>
        private static readonly byte[] passwordPad = new byte[] { 40, 191, 78, 94, 78, 117, 138, 65, 100, 0, 78, 86, 255, 250, 1, 8, 46, 46, 0, 182, 208, 104, 62, 128, 47, 12, 169, 254, 100, 83, 105, 122 };
        /// <summary>
        /// Appended to the MD5 input for the file key only when EncryptMetadata is false.
        /// </summary>
        private static readonly byte[] metadataPad = new byte[] { 255, 255, 255, 255 };

        /// <summary>
        /// Written after the object number and generation bytes when deriving AES-128 object keys.
        /// </summary>
        private static readonly byte[] SALT = new byte[] { 0x73, 0x41, 0x6C, 0x54 };

        /// <summary>
        /// File key; md5 writes 16 bytes into it, and SetupAESDecryptor replaces it with the 32
        /// bytes unwrapped from UE for AES-256.
        /// </summary>
        private byte[] m_encryptFileKey = new byte[DEFAULT_OBJKEY_LENGTH];
        /// <summary>
        /// For AES-256 this is the same array as m_encryptFileKey; otherwise a fresh copy cut from
        /// an MD5 digest.
        /// </summary>
        private byte[] m_objKey;
        /// <summary>
        /// RC4 stream indices; kept in fields so consecutive DecryptUsingRC4 calls continue one
        /// keystream until the next UpdateObjKey.
        /// </summary>
        private byte m_x;
        private byte m_y;
        /// <summary>
        /// 256-byte RC4 permutation, recreated by every UpdateObjKey.
        /// </summary>
        private byte[] m_state;
        /// <summary>
        /// Bytes of m_objKey in use: min(file key length + padding, 16), or the file key length for
        /// AES-256.
        /// </summary>
        private int m_objKeyLength;
        /// <summary>
        /// Number of leading ciphertext bytes DecryptUsingAes takes as IV.
        /// </summary>
        private int m_IvLength;
        private int m_encryptFileKeyLength;
        private AesManaged m_aesManaged = new AesManaged();
        private ICryptoTransform m_aesDecrypter;

        /// <summary>
        /// Defaults left in place when the matching dictionary entry is missing or has another
        /// type.
        /// </summary>
        private int m_encVersion = 0;
        private int m_encRevision = 0;
        private int m_encLength = DEFAULT_ENCRYPTION_KEY_LENGTH;
        private bool m_encEncryptMetadata = true;
        /// <summary>
        /// O, U and file ID held as strings with one byte per char, after MakeHexString.
        /// </summary>
        private string m_ownerKey = string.Empty;
        private string m_userKey = string.Empty;
        private string m_fileId = string.Empty;
        private int m_permissions = 0;
        /// <summary>
        /// Raw UE bytes; only read by ComputeEncryptionKeyR5.
        /// </summary>
        private byte[] m_UE;

        /// <summary>
        /// Create PDFDecrypter instance.
        /// </summary>
        /// <param name="encryptObj">A PDF object which specifies document security information</param>
        /// <param name="fileId">A document's file identifier. Fetched from trailer.</param>
        public PDFDecrypter(PDFObject encryptObj, PDFObject fileId)
        {
            // If encryptObj is not a dictionary the constructor returns with every field at its
            // default and no file key derived.
            DictionaryObject encryptDictionaryObj = encryptObj as DictionaryObject;

            if (encryptDictionaryObj == null)
                return;

            NumericObject vObject = GetValueFromDictionary(encryptDictionaryObj, "V") as NumericObject;
            if (vObject != null)
                m_encVersion = (int)vObject.Val;

            NumericObject rObject = GetValueFromDictionary(encryptDictionaryObj, "R") as NumericObject;
            if (rObject != null)
                m_encRevision = (int)rObject.Val;

            NumericObject lengthObj = GetValueFromDictionary(encryptDictionaryObj, "Length") as NumericObject;
            if (lengthObj != null)
                m_encLength = (int)lengthObj.Val;

            NumericObject pObject = GetValueFromDictionary(encryptDictionaryObj, "P") as NumericObject;
            if (pObject != null)
                m_permissions = (int)pObject.Val;

            // O and U should hold 32 bytes, or 48 from revision 5; a string of exactly that length
            // is kept as raw bytes, any other length is hex-decoded.
            StringObject oObject = GetValueFromDictionary(encryptDictionaryObj, "O") as StringObject;
            if (oObject != null)
                m_ownerKey = MakeHexString(oObject.value, GetPasswordKeyLengthByRevision(m_encRevision));

            StringObject uObject = GetValueFromDictionary(encryptDictionaryObj, "U") as StringObject;
            if (uObject != null)
                m_userKey = MakeHexString(uObject.value, GetPasswordKeyLengthByRevision(m_encRevision));

            // Each char becomes one byte; Convert.ToByte throws OverflowException for a char above
            // 255.
            StringObject UEObject = GetValueFromDictionary(encryptDictionaryObj, "UE") as StringObject;
            if (UEObject != null)
                m_UE = UEObject.value.ToCharArray().Select(x => Convert.ToByte(x)).ToArray();

            // fileId must be an ArrayObject, otherwise the indexer runs on null and throws; its
            // first element is expected to hold 16 bytes.
            StringObject idObject = (fileId as ArrayObject)[0] as StringObject;
            if (idObject != null)
                m_fileId = MakeHexString(idObject.value, DEFAULT_OBJKEY_LENGTH);

            // Only the identifier "false" clears the flag; any other value keeps metadata
            // encrypted.
            IdentObject encryptMetadataObj = GetValueFromDictionary(encryptDictionaryObj, "EncryptMetadata") as IdentObject;
            if (encryptMetadataObj != null && encryptMetadataObj.value == "false")
                m_encEncryptMetadata = false;

            // Runs after V, R and Length are read so that the crypt filter's method can override
            // them.
            ProcessCryptFilter(encryptDictionaryObj);

            // The AES check uses the revision as possibly rewritten by ProcessCryptFilter.
            if (IsAES())
                SetupAESDecryptor();
            else
            {
                // E.g. Length 128 gives 16 bytes and Length 40 gives 5. The next call fills
                // m_encryptFileKey and throws ApplicationException when the empty password does
                // not validate against U.
                m_encryptFileKeyLength = GetFileKeyLengthByRevision(m_encLength, m_encRevision);

                //Make decryption key from owner-password using md5 hash
                MakeFileKeyByOwnerPassword(m_encVersion, m_encRevision, m_encryptFileKeyLength, m_ownerKey, m_userKey, m_permissions, m_fileId, "", "");
            }
        }

        /// <summary>
        /// Length of O and U in bytes: 48 for revision 5 and above, otherwise 32.
        /// </summary>
        private static int GetPasswordKeyLengthByRevision(int encRevision)
        {
            return ((encRevision >= AES_256) ? 48 : 32);
        }

        /// <summary>
        /// Converts Length in bits to bytes, capped at 32 for revision 5 and above and 16
        /// otherwise; e.g. 256 bits at revision 5 gives 32, 256 at revision 3 gives 16, and 0 or
        /// anything under 8 bits falls back to 5.
        /// </summary>
        private static int GetFileKeyLengthByRevision(int encLength, int encRevision)
        {
            int maxLength = (encRevision >= AES_256) ? 32 : DEFAULT_OBJKEY_LENGTH;
            int keyLength = encLength / 8;
            if (keyLength <= 0)
                return RC4_PADDING;
            return Math.Min(keyLength, maxLength);
        }

        private void SetupAESDecryptor()
        {
            m_encryptFileKeyLength = GetFileKeyLengthByRevision(m_encLength, m_encRevision);

            Encoding iso88591Encoding = Encoding.GetEncoding("iso-8859-1");
            byte[] userBytes = iso88591Encoding.GetBytes(m_userKey);
            byte[] ownerBytes = iso88591Encoding.GetBytes(m_ownerKey);
            byte[] fileIDBytes = iso88591Encoding.GetBytes(m_fileId);

            // AES-128 documents are revision 4, but MakeFileKeyByUserPassword only handles
            // revisions 2 and 3, so the MD5 path is forced to revision 3 (50 MD5 rounds, 20 RC4
            // passes).
            if (m_encRevision >= AES_256)
            {
                // see ISO 32000-1, Algorithm 2.A, step c.2
                m_encryptFileKey = ComputeEncryptionKeyR5();
            }
            else
            {
                // Reset to 16 bytes because md5 writes a full 16-byte digest into it.
                m_encryptFileKey = new byte[DEFAULT_OBJKEY_LENGTH];

                //Make decryption key from owner-password using md5 hash.
                MakeFileKeyByOwnerPassword(STANDARD_128, STANDARD_128, m_encryptFileKeyLength, m_ownerKey, m_userKey, m_permissions, m_fileId, "", "");
            }
        }

        /// <summary>
        /// Linear scan comparing each key's name; returns the first match or null. The foreach cast
        /// throws InvalidCastException if any key is not a NameObject.
        /// </summary>
        public static object GetValueFromDictionary(DictionaryObject dictObj, string keyString)
        {
            foreach (NameObject key in dictObj.Value.Keys)
            {
                if (key.Val == keyString)
                    return dictObj.Value[key];
            }
            return null;
        }

        /// <summary>
        /// Takes key value from PDF file
        /// </summary>
        /// <param name="str">Key value</param>
        /// <param name="desiredLength">Expected length of the key value</param>
        private string MakeHexString(string str, int desiredLength)
        {
            if (desiredLength == str.Length) 
                return str;

            byte[] hex = new byte[str.Length / 2];
            string hexString = "";

            for (int x = 0; x < str.Length / 2; x++) 
            {
                byte firstByte = byte.Parse((str[x * 2].ToString() + str[x * 2 + 1].ToString()), System.Globalization.NumberStyles.HexNumber) ;
                hex[x] = ( firstByte);
            }

            for (int k = 0; k < str.Length / 2; k++)
                hexString += ((char)hex[k]).ToString();

            return hexString;
        }

        /// <summary>
        /// Processes Crypt filter object in Encryption dictionary present in PDF file
        /// </summary>
        /// <param name="encryptDictionaryObj">Encryption dictionary</param>
        private void ProcessCryptFilter(DictionaryObject encryptDictionaryObj)
        {
            // Without a CF dictionary, V, R and Length from the encryption dictionary stay as
            // read.
            DictionaryObject cryptFilterObj = GetValueFromDictionary(encryptDictionaryObj, "CF") as DictionaryObject;
            if (cryptFilterObj == null)
                return;
            // Only the StdCF filter is examined; other named filters are ignored.
            DictionaryObject stdFilterObj = GetValueFromDictionary(cryptFilterObj, "StdCF") as DictionaryObject;
            if (stdFilterObj != null)
            {
                // The crypt filter's Length counts bytes, so it is converted to bits, e.g. 16
                // becomes 128; a recognised CFM below overwrites it again.
                NumericObject lengthObj = GetValueFromDictionary(stdFilterObj, "Length") as NumericObject;
                if (lengthObj != null)
                    m_encLength = ((int)lengthObj.Val) * 8;

                NameObject methodObj = GetValueFromDictionary(stdFilterObj, "CFM") as NameObject;
                if (methodObj != null)
                {
                    // V2 forces RC4 at revision 3, AESV2 forces AES-128 at revision 4, AESV3
                    // raises the revision to at least 5 and keeps 6. An R of 4 with CFM V2
                    // therefore becomes 3 and is decrypted with RC4; unknown methods change
                    // nothing.
                    switch (methodObj.Val)
                    {
                        case "V2":
                            {
                                m_encRevision = STANDARD_128;
                                m_encLength = 128;
                            }
                            break;
                        case "AESV2":
                            {
                                m_encRevision = AES_128;
                                m_encLength = 128;
                            }
                            break;
                        case "AESV3":
                            {
                                m_encRevision = Math.Max(m_encRevision, AES_256);
                                m_encLength = 32 * 8; // 32 bytes, 256 bits
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Prepares the key for one object and must run before DecryptByteArray on that object's
        /// data.
        /// </summary>
        public void UpdateObjKey(int objNum, int objGen)
        {
            // AES-256 uses the file key directly with a 16-byte IV; objNum and objGen play no
            // part.
            if (m_encRevision >= AES_256)
            {
                m_objKey = m_encryptFileKey;
                m_objKeyLength = m_encryptFileKeyLength;
                m_IvLength = DEFAULT_OBJKEY_LENGTH;
                InitAesManager();
                return;
            }

            // Room for file key, 5 reference bytes and 4 SALT bytes, at least 16 so md5 can write
            // its digest back; a 16-byte key gives 25, a 5-byte key gives 16.
            byte[] tmpKey = new byte[Math.Max(m_encryptFileKeyLength + AES_PADDING, DEFAULT_OBJKEY_LENGTH)];

            m_state = new byte[256];

            // Make a compound of decryption-key-from-ownerpassword and reference-number of object that we want to decrypt and make MD5 hash for it
            InitTmpKey(objNum, objGen, tmpKey);

            if (IsAES())
            {
                // For a 16-byte file key MD5 runs over 25 bytes and the digest overwrites the
                // first 16 bytes of tmpKey.
                AppendSALTBytes(tmpKey);
                //Make MD5 hash for m_encryptFileKeyLength + AES_PADDING bytes
                md5(tmpKey, m_encryptFileKeyLength + AES_PADDING, tmpKey);

                //set the size of object key
                ResizeObjKeyLength(AES_PADDING);
                // With AES_PADDING the length is min(file key length + 9, 16), i.e. 16 for every
                // file key of 7 bytes or more.
                m_objKey = new byte[m_objKeyLength];
                Array.Copy(tmpKey, m_objKey, m_objKeyLength);

                // The IV length follows the key length, so the first m_objKeyLength bytes of each
                // AES string or stream are taken as its IV.
                m_IvLength = m_objKeyLength;
                InitAesManager();
            }
            else
            {
                // 21 bytes holds a 16-byte file key plus 5 reference bytes; only file key length +
                // 5 bytes are copied and hashed, e.g. 10 for a 5-byte key.
                byte[] rc4ObjKey = new byte[DEFAULT_OBJKEY_LENGTH + RC4_PADDING];
                Array.Copy(tmpKey, 0, rc4ObjKey, 0, m_encryptFileKeyLength + RC4_PADDING);
                // Make MD5 hash for m_encryptFileKeyLength+RC4_PADDING bytes
                md5(rc4ObjKey, m_encryptFileKeyLength + RC4_PADDING, rc4ObjKey);

                // Initialize state from object key
                m_x = m_y = 0;

                // min(file key length + 5, 16): a 5-byte file key yields a 10-byte RC4 key, a
                // 16-byte key yields 16.
                ResizeObjKeyLength(RC4_PADDING);
                m_objKey = new byte[m_objKeyLength];
                Array.Copy(rc4ObjKey, m_objKey, m_objKeyLength);
                rc4InitKey(m_objKey, m_objKeyLength, m_state);
            }
        }

        /// <summary>
        /// Recreated each call with KeySize 128 for revision 4 and 256 otherwise; the zero IV is a
        /// placeholder that DecryptUsingAes replaces with the IV read from the data.
        /// </summary>
        private void InitAesManager()
        {
            m_aesManaged = new AesManaged();
            m_aesManaged.Mode = CipherMode.CBC;
            m_aesManaged.Padding = PaddingMode.PKCS7;
            m_aesManaged.KeySize = (m_encRevision == AES_128) ? 128 : 256;
            m_aesManaged.Key = m_objKey;
            m_aesManaged.IV = new byte[m_IvLength];
        }

        /// <summary>
        /// Resize objKey length
        /// </summary>
        /// <param name="padding">Padding length</param>
        private void ResizeObjKeyLength(int padding)
        {
            // E.g. file key 5 with padding 5 gives 10; file key 16 with padding 9 gives 16.
            m_objKeyLength = (((m_encryptFileKeyLength + padding) > DEFAULT_OBJKEY_LENGTH) ? DEFAULT_OBJKEY_LENGTH : m_encryptFileKeyLength + padding);
        }

        /// <summary>
        /// Make compound of decryption-key-from-ownerpassword and reference-number of object
        /// </summary>
        private void InitTmpKey(int objNum, int objGen, byte[] tmpKey)
        {
            // Copies the file key and then the low three bytes of objNum and low two of objGen,
            // least significant first; object 0x012345 generation 0 appends 45 23 01 00 00.
            for (int x = 0; x < m_encryptFileKeyLength; ++x)
            {
                tmpKey[x] = m_encryptFileKey[x];
            }
            tmpKey[m_encryptFileKeyLength] = (byte)(objNum & 0xff);
            tmpKey[m_encryptFileKeyLength + 1] = (byte)((objNum >> 8) & 0xff);
            tmpKey[m_encryptFileKeyLength + 2] = (byte)((objNum >> 16) & 0xff);
            tmpKey[m_encryptFileKeyLength + 3] = (byte)(objGen & 0xff);
            tmpKey[m_encryptFileKeyLength + 4] = (byte)((objGen >> 8) & 0xff);
        }

        private void AppendSALTBytes(byte[] tmpKey)
        {
            // Writes at offsets file key length + 5 through + 8, so tmpKey must be at least file
            // key length + 9 long.
            for (int i = 0; i < SALT.Length; i++)
                tmpKey[m_encryptFileKeyLength + RC4_PADDING + i] = SALT[i];
        }

        /// <summary>
        /// Decrypt byte array based on algorithm and key
        /// </summary>
        /// <param name="data">Encrypted data</param>
        /// <returns>Decrypted data in byte array</returns>
        public byte[] DecryptByteArray(byte[] data)
        {
            // Uses whatever key, IV or RC4 state the last UpdateObjKey set.
            if (IsAES())
                return DecryptUsingAes(data);

            return DecryptUsingRC4(data);
        }

        private bool IsAES()
        {
            // Revisions 0 to 3 go to RC4; 4 and any value of 5 or more go to AES.
            return ((m_encRevision == AES_128) || (m_encRevision >= AES_256));
        }

        private byte[] DecryptUsingRC4(byte[] data)
        {
            // Output has the input's length; XOR with the keystream makes decryption the same
            // operation as encryption.
            byte[] decryptedData = new byte[data.Length];

            // The keystream continues from m_x and m_y, so a second buffer decrypted without a new
            // UpdateObjKey does not start over.
            for (int i = 0; i < data.Length; i++)
                decryptedData[i] = rc4DecryptByte(m_state, ref m_x, ref m_y, data[i]);

            return decryptedData;
        }

        /// <summary>
        /// Splits data into a leading IV and CBC ciphertext; PKCS7 padding is removed when the
        /// CryptoStream is disposed.
        /// </summary>
        private byte[] DecryptUsingAes(byte[] data)
        {
            int size = data.Length;

            byte[] iv = new byte[m_IvLength];

            // Empty data, or data shorter than the key (16 bytes for AES-128, 32 for AES-256),
            // yields an empty array instead of an exception.
            if (size <= 0 || size < m_objKeyLength)
                return new byte[0];

            Array.Copy(data, 0, iv, 0, m_IvLength);
            m_aesManaged.IV = iv;

            // A new decryptor per call, built from the IV just read.
            m_aesDecrypter = m_aesManaged.CreateDecryptor();

            using (var ms = new MemoryStream())
            {
                // Disposing the CryptoStream flushes the final block and strips padding; bad
                // padding or a ciphertext length that is not a multiple of 16 raises
                // CryptographicException here.
                using (CryptoStream cs = new CryptoStream(ms, m_aesDecrypter, CryptoStreamMode.Write))
                {
                    int ivSize = m_IvLength;
                    size -= m_IvLength;
                    cs.Write(data, ivSize, size);
                }

                // MemoryStream.ToArray still returns the data after the CryptoStream has closed
                // ms.
                byte[] decryptedData = ms.ToArray();

                return decryptedData == null ? new byte[0] : decryptedData;
            }
        }

        #region OwnerPassword Method

        /// <summary>
        /// Find whether owner password is correct
        /// </summary>
        private bool MakeFileKeyByOwnerPassword(int encVersion, int encRevision, int keyLength, string ownerKey, string userKey, int permissions, string fileID, string ownerPassword, string userPassword)
        {
            byte[] testU = new byte[32];
            byte[] rc4State = new byte[256];
            byte[] tmpKey = new byte[DEFAULT_OBJKEY_LENGTH];

            if (!string.IsNullOrEmpty(ownerPassword))
            {
                byte[] userPad = new byte[32];
                int i = ownerPassword.Length;
                if (i < 32)
                {
                    // Each char is cut to its low byte; e.g. a 3-char password is followed by the
                    // first 29 pad bytes.
                    memcpy(userPad, ownerPassword.ToCharArray(), i, 0);
                    memcpy(userPad, passwordPad, 32 - i, i);
                }
                else
                {
                    memcpy(userPad, ownerPassword.ToCharArray(), 32, 0);
                }

                // MD5 over 32 bytes writes a 16-byte digest back into the start of userPad.
                md5(userPad, 32, userPad);
                if (encRevision == 3)
                {
                    // 50 times MD5
                    for (i = 0; i < 50; ++i)
                    {
                        md5(userPad, DEFAULT_OBJKEY_LENGTH, userPad);
                    }
                }

                if (encRevision == 2)
                {
                    // Revision 2 decrypts O once with the first keyLength digest bytes as the RC4
                    // key.
                    rc4InitKey(userPad, keyLength, rc4State);
                    byte x = 0, y = 0;
                    for (i = 0; i < 32; ++i)
                    {
                        testU[i] = rc4DecryptByte(rc4State, ref x, ref y, (byte)ownerKey[i]);
                    }
                }
                else
                {
                    // Revision 3 undoes 20 RC4 passes, from i = 19 down to 0, each keyed with the
                    // digest XOR i.
                    memcpy(testU, ownerKey.ToCharArray(), 32, 0);
                    // 20 times RC4
                    for (i = 19; i >= 0; --i)
                    {
                        for (int j = 0; j < keyLength; ++j)
                            tmpKey[j] = (byte)(userPad[j] ^ i);
                        rc4InitKey(tmpKey, keyLength, rc4State);
                        byte x = 0, y = 0;
                        for (int j = 0; j < 32; ++j)
                            testU[j] = rc4DecryptByte(rc4State, ref x, ref y, testU[j]);
                    }
                }

                // Recovered bytes become a string so the user-password check can pad and hash them
                // like a typed password.
                string ownerPassToString = stringFromBytes(testU, 32);
                if (MakeFileKeyByUserPassword(encVersion, encRevision, keyLength, ownerKey, userKey, permissions, fileID, ownerPassToString))
                    return true;
            }

            if (!MakeFileKeyByUserPassword(encVersion, encRevision, keyLength, ownerKey, userKey, permissions, fileID, userPassword))
            {
                throw new System.ApplicationException("The user password supplied for decrypting the document is incorrect.");
            }

            return true;
        }

        #endregion

        #region User Password Method
        /// <summary>
        /// find whether user password is correct
        /// </summary>
        private bool MakeFileKeyByUserPassword(int encVersion, int encRevision, int keyLength, string ownerKey, string userKey, int permissions, string fileID, string userPassword)
        {
            byte[] decryptedUserKey = new byte[32];
            byte[] rc4State = new byte[256];
            byte[] tmpKey = new byte[DEFAULT_OBJKEY_LENGTH];
            // 68 fixed bytes, the file ID and 4 optional bytes; a 16-byte ID gives 88, hashed as
            // 84 or 88 bytes.
            byte[] userPad = new byte[72 + fileID.Length];

            if (!string.IsNullOrEmpty(userPassword))
            {
                int userPassLength = userPassword.Length;

                if (userPassLength < 32)
                {
                    memcpy(userPad, userPassword.ToCharArray(), userPassLength, 0);
                    memcpy(userPad, passwordPad, 32 - userPassLength, userPassLength);
                }
                else
                {
                    memcpy(userPad, userPassword.ToCharArray(), 32, 0);
                }
            }
            else
            {
                // An empty or null password is replaced by the 32 pad bytes alone.
                memcpy(userPad, passwordPad, 32, 0);
            }

            // Initialize base of userKey with 32 bytes UserPad
            memcpy(userPad, ownerKey.ToCharArray(), 32, 32);
            // P stored least significant byte first; P = -4 becomes FC FF FF FF.
            userPad[64] = (byte)((permissions) & 0xFF);
            userPad[65] = (byte)((permissions >> 8) & 0xFF);
            userPad[66] = (byte)((permissions >> 16) & 0xFF);
            userPad[67] = (byte)((permissions >> 24) & 0xFF);

            // Initialize base of userkey with fileID
            memcpy(userPad, fileID.ToCharArray(), fileID.Length, 68);

            if (!m_encEncryptMetadata)
            {
                userPad[68 + fileID.Length + 0] = metadataPad[0];
                userPad[68 + fileID.Length + 1] = metadataPad[1];
                userPad[68 + fileID.Length + 2] = metadataPad[2];
                userPad[68 + fileID.Length + 3] = metadataPad[3];
                md5(userPad, 68 + 4 + fileID.Length, m_encryptFileKey);
            }
            else
            {
                md5(userPad, 68 + fileID.Length, m_encryptFileKey);
            }

            // 50 times MD5
            if (encRevision == 3)
            {
                // Each round hashes the first keyLength bytes of the previous digest back into
                // m_encryptFileKey.
                for (int i = 0; i < 50; ++i)
                {
                    md5(m_encryptFileKey, keyLength, m_encryptFileKey);
                }
            }

            if (encRevision == 2)
            {
                // Revision 2 RC4-decrypts all 32 bytes of U with the file key.
                rc4InitKey(m_encryptFileKey, keyLength, rc4State);
                byte x = 0, y = 0;
                for (int i = 0; i < 32; ++i)
                {
                    decryptedUserKey[i] = rc4DecryptByte(rc4State, ref x, ref y, (byte)userKey[i]);
                }

                // Revision 2 succeeds only when all 32 decrypted bytes equal passwordPad.
                return memcmp(decryptedUserKey, passwordPad, 32, 0);

            }
            else if (encRevision == 3)
            {
                    // Revision 3 undoes 20 RC4 passes over U, each with the file key XOR i for i
                    // from 19 down to 0.
                    memcpy(decryptedUserKey, userKey.ToCharArray(), 32, 0);
                    //20 times RC4 with different key
                    for (int i = 19; i >= 0; --i)
                    {
                        for (int j = 0; j < keyLength; j++)
                            tmpKey[j] = (byte)(m_encryptFileKey[j] ^ i);

                        rc4InitKey(tmpKey, keyLength, rc4State);
                        byte x = 0, y = 0;
                        for (int j = 0; j < 32; ++j)
                            decryptedUserKey[j] = rc4DecryptByte(rc4State, ref x, ref y, decryptedUserKey[j]);
                    }
                    // userPad is reused to hash the pad bytes followed by the file ID.
                    memcpy(userPad, passwordPad, 32, 0);
                    memcpy(userPad, fileID.ToCharArray(), fileID.Length, 32);
                    md5(userPad, 32 + fileID.Length, userPad);

                    // Only the first 16 bytes are compared, the length of the MD5 digest.
                    return memcmp(decryptedUserKey, userPad, DEFAULT_OBJKEY_LENGTH, 0);
            }
            return false;
        }

        

        /// <summary>
        /// Derives the AES-256 file key for the empty password: SHA-256 of the 8 key-salt bytes of
        /// U, refined by ComputeHashR6 above revision 5, becomes the AES key that decrypts the
        /// 32-byte UE into the file key.
        /// </summary>
        private byte[] ComputeEncryptionKeyR5()
        {
            // see ISO 32000-1, Algorithm 2.A: Retrieving the file encryption key from an encrypted document
            // in order to decrypt the document
            byte[] emptyPassword = new byte[0];

            byte[] hashIntermediate2;
            using (SHA256Managed hash = new SHA256Managed())
            {
                // hash the user key salt part of U (the last 8 of its 48 bytes)
                var userKeyValidationSalt = m_userKey
                    .ToCharArray()
                    .Select(x => Convert.ToByte(x))
                    .Skip(DEFAULT_ENCRYPTION_KEY_LENGTH)
                    .Take(DEFAULT_OBJKEY_LENGTH - 8)
                    .ToArray();
                // Skip(40) and Take(8) reuse DEFAULT_ENCRYPTION_KEY_LENGTH and
                // DEFAULT_OBJKEY_LENGTH - 8 as plain offsets into U.
                hashIntermediate2 = hash.ComputeHash(
                    emptyPassword
                    .Concat(userKeyValidationSalt) // input string for hash is the empty password concatenated with the user key salt
                    .ToArray());
                // Any revision above 5 takes the iterated hash.
                if (m_encRevision > AES_256)
                    hashIntermediate2 = ComputeHashR6(hashIntermediate2, emptyPassword);
            }

            // AES-256 with a zero IV
            using (AesManaged aes = new AesManaged())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None; // IV == 0 and input data equals exactly the length of blocksize, so padding would add a whole block
                aes.IV = new byte[DEFAULT_OBJKEY_LENGTH];
                aes.Key = hashIntermediate2; // Key is the hash we just calculated
                // m_UE must be set, since MemoryStream throws ArgumentNullException on null;
                // ReadBytes returns fewer than 32 bytes if UE is shorter.
                using (ICryptoTransform cryptoTransform = aes.CreateDecryptor())
                using (MemoryStream ms = new MemoryStream(m_UE))
                using (CryptoStream cs = new CryptoStream(ms, cryptoTransform, CryptoStreamMode.Read))
                using (BinaryReader br = new BinaryReader(cs))
                {
                    // encrypted data is UE, which holds the file encryption key
                    // encrypted with the key computed above
                    byte[] fileEncryptionKey = br.ReadBytes(32);

                    return fileEncryptionKey;
                }
            }
        }

        /// <summary>
        /// Repeats: K1 is password plus K repeated 64 times, AES-128-CBC encrypted with key
        /// K[0..16] and IV K[16..32]; the first 16 bytes of the result pick SHA-256, SHA-384 or
        /// SHA-512 for the next K. Ends once round is at least 63 and the last encrypted byte is at
        /// most round - 31, returning the first 32 bytes of K.
        /// </summary>
        private static byte[] ComputeHashR6(byte[] k, byte[] password)
        {
            // see ISO 32000-2, Algorithm 2.B (user key, no additional data)
            for (int round = 0; ; round++)
            {
                byte[] k1Unit = password.Concat(k).ToArray();
                // With an empty password K1 is 2048, 3072 or 4096 bytes for a 32, 48 or 64-byte K,
                // always a multiple of 16, so PaddingMode.None works.
                byte[] k1 = new byte[k1Unit.Length * 64];
                for (int i = 0; i < 64; i++)
                    Array.Copy(k1Unit, 0, k1, i * k1Unit.Length, k1Unit.Length);
                byte[] e;
                using (AesManaged aes = new AesManaged())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.None;
                    aes.Key = k.Take(16).ToArray();
                    aes.IV = k.Skip(16).Take(16).ToArray();
                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                        e = encryptor.TransformFinalBlock(k1, 0, k1.Length);
                }
                // Because 256 leaves remainder 1 when divided by 3, this byte sum mod 3 equals the
                // first 16 bytes read as one big number mod 3.
                int mod = e.Take(16).Sum(b => (int)b) % 3;
                HashAlgorithm h = mod == 0 ? (HashAlgorithm)new SHA256Managed() : mod == 1 ? (HashAlgorithm)new SHA384Managed() : new SHA512Managed();
                using (h)
                    k = h.ComputeHash(e);
                // At round 63 the loop stops if the last byte is 32 or less; otherwise it runs on
                // until the threshold catches up.
                if (round >= 63 && e[e.Length - 1] <= round - 31)
                    return k.Take(32).ToArray();
            }
        }
        #endregion

        #region RC4 algorithm
        /// <summary>
        /// Makes state array from key.
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="keyLen">key length</param>
        /// <param name="state">state array to initialize</param>
        private static void rc4InitKey(byte[] key, int keyLen, byte[] state)
        {
            byte index2, tmp;
            int i;

            for (i = 0; i < 256; i++)
            {
                state[i] = (byte)i;
            }
            index2 = 0;
            byte index1 = 0;
            for (i = 0; i < 256; ++i)
            {
                index2 = (byte)((key[index1] + state[i] + index2) % 256);
                tmp = state[i];
                state[i] = state[index2];
                state[index2] = tmp;
                index1 = (byte)((index1 + 1) % keyLen);
            }
        }

        /// <summary>
        /// Adds certain index constants to state array elements and swaps the element values then adds 
        /// the state elements and Decrypt a byte using the state array and the xor operation.
        /// </summary>
        /// <param name="state">converted key</param>
        /// <param name="x">index1</param>
        /// <param name="y">index2</param>
        /// <param name="c">byte to be decrypted</param>
        /// <returns>the decrypted byte</returns>
        private static byte rc4DecryptByte(byte[] state, ref byte x, ref byte y, byte c)
        {
            byte x1;
            byte y1;
            byte tx, ty;

            x1 = x = (byte)((x + 1) % 256);
            y1 = y = (byte)((state[x] + y) % 256);
            tx = state[x1];
            ty = state[y1];
            state[x1] = ty;
            state[y1] = tx;
            return (byte)(c ^ state[(tx + ty) % 256]);
        }
        #endregion

        #region Utility methods
        /// <summary>
        /// compare two byte array
        /// </summary>
        /// <param name="array1">byte array</param>
        /// <param name="array2">byte array</param>
        /// <param name="len">len</param>
        /// <param name="start">start</param>
        /// <returns>true or false.</returns>
        public static bool memcmp(byte[] array1, byte[] array2, int len, int start) 
        {
            for (int i = start; i < start + len; i++) 
            {
                if (array1[i] != array2[i - start]) 
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// copy given array into byte array
        /// </summary>
        /// <param name="buf">byte array</param>
        /// <param name="p">given array</param>
        /// <param name="len">len</param>
        /// <param name="start">start index</param>
        private static void memcpy(byte[] buf, char[] p, int len, int start) 
        {
            if (len > p.Length) 
            {
                len = p.Length;
            }
            for (int i = start; i < start + len; i++) 
            {
                buf[i] = (byte)p[i - start];
            }
        }
        /// <summary>
        /// copy given array into byte array
        /// </summary>
        /// <param name="buf">byte array</param>
        /// <param name="p">given array</param>
        /// <param name="len">len</param>
        /// <param name="start">start index</param>
        public static void memcpy(byte[] buf, byte[] p, int len, int start) 
        {
            for (int i = start; i < start + len; i++) 
            {
                buf[i] = p[i - start];
            }
        }
        /// <summary>
        /// Returns a string from bytes
        /// </summary>
        /// <param name="bytes">Bytes array</param>
        /// <param name="len">length</param>
        /// <returns>string</returns>
        private static String stringFromBytes(byte[] bytes, int len) 
        {
            StringBuilder strBuff = new StringBuilder();
            for (int i = 0; i < len; i++)
            {
                strBuff.Append((char)bytes[i]);
            }
            return strBuff.ToString();
        }
        /// <summary>
        /// two's complement of an integer value
        /// </summary>
        /// <param name="x">integer value</param>
        /// <returns>unsigned result</returns>
        public static uint twosComplement(int x) 
        {
            return (uint)((~System.Math.Abs(x) - System.Int32.MinValue) + 1);
        }
        #endregion

        #region MD5 algorithm
        // rotateLeft rotates x left r bits
        private static ulong rotateLeft(ulong x, int r) 
        {
            x = x & 0xFFFFFFFF;
            return ((((x << r) | (x >> (32 - r)))) & 0xFFFFFFFF);
        }
        // round 1 is defined as below
        private static ulong md5Round1(ulong a, ulong b, ulong c, ulong d, ulong Xk, ulong s, ulong Ti) 
        {
            // Sums are not masked after each step; because carries only move upward and rotateLeft
            // and the digest bytes keep just the low 32 bits, the results match 32-bit
            // wrap-around.
            return (b + rotateLeft((a + ((b & c) | (~b & d)) + Xk + Ti), (int)s));
        }
        // round 2 is defined as below
        private static ulong md5Round2(ulong a, ulong b, ulong c, ulong d, ulong Xk, ulong s, ulong Ti) 
        {
            return (b + rotateLeft((a + ((b & d) | (c & ~d)) + Xk + Ti), (int)s));
        }
        // round 3 is defined as below
        private static ulong md5Round3(ulong a, ulong b, ulong c, ulong d, ulong Xk, ulong s, ulong Ti) 
        {
            return (b + rotateLeft((a + (b ^ c ^ d) + Xk + Ti), (int)s));
        }

        // round 4 is defined as below
        private static ulong md5Round4(ulong a, ulong b, ulong c, ulong d, ulong Xk, ulong s, ulong Ti) 
        {
            return (b + rotateLeft((a + (c ^ (b | ~d)) + Xk + Ti), (int)s));
        }
        /// <summary>
        /// Hand-written MD5 writing 16 bytes into digest, which must be at least 16 long. All
        /// blocks are read into x before digest is written, so msg and digest may be the same
        /// array, as every caller here does.
        /// </summary>
        private static void md5(byte[] msg, int msgLen, byte[] digest) 
        {
            ulong[] x = new ulong[16];
            int k;
            int n = 0, numBlock;

            // Message, one 0x80 byte and an 8-byte length, rounded up to 64-byte blocks; 32 bytes
            // need 1 block, 56 or 88 bytes need 2.
            numBlock = (msgLen + 8 + 1 + 63) / 64;

            ulong h0 = 0x67452301;
            ulong h1 = 0xEFCDAB89;
            ulong h2 = 0x98BADCFE;
            ulong h3 = 0x10325476;

            ulong a, b, c, d;

            for (int iBlock = 0; iBlock < numBlock; iBlock++) 
            {
                // Packs up to 16 little-endian 32-bit words while at least 4 message bytes remain.
                for (k = 0; k < 16 && n < msgLen - 3; k++, n += 4) 
                {
                    x[k] = (ulong)(((((((msg[n + 3] << 8) + msg[n + 2]) << 8) + msg[n + 1]) << 8) + msg[n]));
                }

                // In the last block the 0x80 marker goes right after the 0 to 3 leftover bytes in
                // the same word; e.g. msgLen 10 leaves n = 8, so x[2] = 0x80 << 16 | msg[9] << 8 |
                // msg[8].
                if (iBlock == numBlock - 1) 
                {
                    if (n == (msgLen - 3)) 
                    {
                        x[k] = (ulong)(((((((0x80 << 8) + msg[n + 2]) << 8) + msg[n + 1]) << 8) + msg[n]) & 0xffffffff);
                    }
                    else if (n == (msgLen - 2)) 
                    {
                        x[k] = (ulong)(0x80 * 65536 + msg[n + 1] * 256 + msg[n]);
                    }
                    else if (n == (msgLen - 1)) 
                    {
                        x[k] = (ulong)(0x80 * 256 + msg[n]);
                    }
                    else 
                    {
                        x[k] = 0x80;
                    }
                    // The remaining words are zeroed, so the high length word x[15] is 0.
                    k++;
                    while (k < 16) 
                    {
                        x[k++] = 0;
                    }
                    // Bit length in the low length word; 16 bytes gives 128.
                    x[14] = (ulong)(msgLen * 8);
                }

                // Chaining values saved so they can be added back after the 64 steps.
                ulong aa = a = h0;
                ulong bb = b = h1;
                ulong cc = c = h2;
                ulong dd = d = h3;

                // Each step uses the standard MD5 constants and shift amounts in the usual word
                // order, shown by the comments above each call.
                a = md5Round1(a, b, c, d, x[0], 7, 0xd76aa478);

                // x[1]
                d = md5Round1(d, a, b, c, x[1], 12, 0xe8c7b756);
                // x[2]
                c = md5Round1(c, d, a, b, x[2], 17, 0x242070db);
                // x[3]
                b = md5Round1(b, c, d, a, x[3], 22, 0xc1bdceee);
                // x[4]
                a = md5Round1(a, b, c, d, x[4], 7, 0xf57c0faf);
                // x[5]
                d = md5Round1(d, a, b, c, x[5], 12, 0x4787c62a);
                // x[6]
                c = md5Round1(c, d, a, b, x[6], 17, 0xa8304613);
                // x[7]
                b = md5Round1(b, c, d, a, x[7], 22, 0xfd469501);
                // x[8]
                a = md5Round1(a, b, c, d, x[8], 7, 0x698098d8);
                // x[9]
                d = md5Round1(d, a, b, c, x[9], 12, 0x8b44f7af);
                // x[10]
                c = md5Round1(c, d, a, b, x[10], 17, 0xffff5bb1);
                // x[11]
                b = md5Round1(b, c, d, a, x[11], 22, 0x895cd7be);
                // x[12]
                a = md5Round1(a, b, c, d, x[12], 7, 0x6b901122);
                // x[13]
                d = md5Round1(d, a, b, c, x[13], 12, 0xfd987193);
                // x[14]
                c = md5Round1(c, d, a, b, x[14], 17, 0xa679438e);
                // x[15]
                b = md5Round1(b, c, d, a, x[15], 22, 0x49b40821);

                //Round 2
                // x[1]
                a = md5Round2(a, b, c, d, x[1], 5, 0xf61e2562);
                // x[6]
                d = md5Round2(d, a, b, c, x[6], 9, 0xc040b340);
                // x[11]
                c = md5Round2(c, d, a, b, x[11], 14, 0x265e5a51);
                // x[0]
                b = md5Round2(b, c, d, a, x[0], 20, 0xe9b6c7aa);
                // x[5]
                a = md5Round2(a, b, c, d, x[5], 5, 0xd62f105d);
                // x[10]
                d = md5Round2(d, a, b, c, x[10], 9, 0x2441453);
                // x[15]
                c = md5Round2(c, d, a, b, x[15], 14, 0xd8a1e681);
                // x[4]
                b = md5Round2(b, c, d, a, x[4], 20, 0xe7d3fbc8);
                // x[9]
                a = md5Round2(a, b, c, d, x[9], 5, 0x21e1cde6);
                // x[14]
                d = md5Round2(d, a, b, c, x[14], 9, 0xc33707d6);
                // x[3]
                c = md5Round2(c, d, a, b, x[3], 14, 0xf4d50d87);
                // x[8]
                b = md5Round2(b, c, d, a, x[8], 20, 0x455a14ed);
                // x[13]
                a = md5Round2(a, b, c, d, x[13], 5, 0xa9e3e905);
                // x[2]
                d = md5Round2(d, a, b, c, x[2], 9, 0xfcefa3f8);
                // x[7]
                c = md5Round2(c, d, a, b, x[7], 14, 0x676f02d9);
                // x[12]
                b = md5Round2(b, c, d, a, x[12], 20, 0x8d2a4c8a);

                //Round 3
                // x[5]
                a = md5Round3(a, b, c, d, x[5], 4, 0xfffa3942);
                // x[8]
                d = md5Round3(d, a, b, c, x[8], 11, 0x8771f681);
                // x[11]
                c = md5Round3(c, d, a, b, x[11], 16, 0x6d9d6122);
                // x[14]
                b = md5Round3(b, c, d, a, x[14], 23, 0xfde5380c);
                // x[1]
                a = md5Round3(a, b, c, d, x[1], 4, 0xa4beea44);
                // x[4]
                d = md5Round3(d, a, b, c, x[4], 11, 0x4bdecfa9);
                // x[7]
                c = md5Round3(c, d, a, b, x[7], 16, 0xf6bb4b60);
                // x[10]
                b = md5Round3(b, c, d, a, x[10], 23, 0xbebfbc70);
                // x[13]
                a = md5Round3(a, b, c, d, x[13], 4, 0x289b7ec6);
                // x[0]
                d = md5Round3(d, a, b, c, x[0], 11, 0xeaa127fa);
                // x[3]
                c = md5Round3(c, d, a, b, x[3], 16, 0xd4ef3085);
                // x[6]
                b = md5Round3(b, c, d, a, x[6], 23, 0x4881d05);
                // x[9]
                a = md5Round3(a, b, c, d, x[9], 4, 0xd9d4d039);
                // x[12]
                d = md5Round3(d, a, b, c, x[12], 11, 0xe6db99e5);
                // x[15]
                c = md5Round3(c, d, a, b, x[15], 16, 0x1fa27cf8);
                // x[2]
                b = md5Round3(b, c, d, a, x[2], 23, 0xc4ac5665);

                //Round 4
                // x[0]
                a = md5Round4(a, b, c, d, x[0], 6, 0xf4292244);
                // x[7]
                d = md5Round4(d, a, b, c, x[7], 10, 0x432aff97);
                // x[14]
                c = md5Round4(c, d, a, b, x[14], 15, 0xab9423a7);
                // x[5]
                b = md5Round4(b, c, d, a, x[5], 21, 0xfc93a039);
                // x[12]
                a = md5Round4(a, b, c, d, x[12], 6, 0x655b59c3);
                // x[3]
                d = md5Round4(d, a, b, c, x[3], 10, 0x8f0ccc92);
                // x[10]
                c = md5Round4(c, d, a, b, x[10], 15, 0xffeff47d);
                // x[1]
                b = md5Round4(b, c, d, a, x[1], 21, 0x85845dd1);
                // x[8]
                a = md5Round4(a, b, c, d, x[8], 6, 0x6fa87e4f);
                // x[15]
                d = md5Round4(d, a, b, c, x[15], 10, 0xfe2ce6e0);
                // x[6]
                c = md5Round4(c, d, a, b, x[6], 15, 0xa3014314);
                // x[13]
                b = md5Round4(b, c, d, a, x[13], 21, 0x4e0811a1);
                // x[4]                
                a = md5Round4(a, b, c, d, x[4], 6, 0xf7537e82);
                // x[11]
                d = md5Round4(d, a, b, c, x[11], 10, 0xbd3af235);
                // x[2]
                c = md5Round4(c, d, a, b, x[2], 15, 0x2ad7d2bb);
                // x[9]
                b = md5Round4(b, c, d, a, x[9], 21, 0xeb86d391);

                // Adds this block's result to the chaining values for the next block.
                h0 = a + aa;
                h1 = b + bb;
                h2 = c + cc;
                h3 = d + dd;
            }
            
            // Digest bytes are emitted least significant first from h0 through h3, as MD5 defines.
            digest[0]= (byte)(h0 & 0xFF);
            digest[1]= (byte)((h0 >>= 8) & 0xFF);
            digest[2]= (byte)((h0 >>= 8) & 0xFF);
            digest[3]= (byte)((h0 >>= 8) & 0xFF);
            
            digest[4]= (byte)(h1 & 0xFF);
            digest[5]= (byte)((h1 >>= 8) & 0xFF);
            digest[6]= (byte)((h1 >>= 8) & 0xFF);
            digest[7]= (byte)((h1 >>= 8) & 0xFF);

            digest[8]= (byte)(h2 & 0xFF);
            digest[9]= (byte)((h2 >>= 8) & 0xFF);
            digest[10]= (byte)((h2 >>= 8) & 0xFF);
            digest[11]= (byte)((h2 >>= 8) & 0xFF);

            digest[12]= (byte)(h3 & 0xFF);
            digest[13]= (byte)((h3 >>= 8) & 0xFF);
            digest[14]= (byte)((h3 >>= 8) & 0xFF);
            digest[15]= (byte)((h3 >>= 8) & 0xFF);
        }
        #endregion
    }
}
