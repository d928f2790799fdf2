/*
 * Supplies the loading and cryptographic helpers behind license validation. GetLicenseInformation
 * reads a license JSON file and rebuilds its License as a normalized copy, keeping only known
 * products, well-formed dates and canonical type names, while passing the signature through
 * unchanged. getPublicKey reads an RSA public key in XML form from an embedded resource, and
 * VerifySignature checks a SHA-256 PKCS#1 v1.5 signature against it. Because the caller verifies
 * the signature over the normalized copy, every normalization rule here shapes what a valid
 * signature must cover.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using RallaRen.Licensing.Shared;
using RallaRen.Logging;
using Newtonsoft.Json;
using Type = RallaRen.Licensing.Shared.Type;

namespace RallaRen.Licensing.Validator
{
    public class Util
    {
        /// <summary>
        /// Together with the assembly name these form the manifest resource name; for example, an
        /// assembly named X yields X.Key.PublicKey.xml.
        /// </summary>
        private readonly string PublicKeyFolderName = "Key";
        private readonly string PublicKeyFileName ="PublicKey.xml"; 
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(Util));
        
        /// <summary>
        /// Hashes the data with SHA-256 and checks the signature using PKCS#1 v1.5 padding; a
        /// mismatch returns false rather than throwing.
        /// </summary>
        public bool VerifySignature(byte[] data, byte[] signature, RSAParameters publicKey)
        {
            // Create a new RSA provider and import the key
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportParameters(publicKey);

                // Compute the hash of the data
                byte[] hash;
                using (SHA256 sha256 = SHA256.Create())
                {
                    hash = sha256.ComputeHash(data);
                }

                // Create a deformatter for PKCS1-encoded signatures
                RSAPKCS1SignatureDeformatter deformatter = new RSAPKCS1SignatureDeformatter(rsa);
                // This must name the algorithm that produced the hash above, because the digest
                // identifier encoded in the signature is compared as well.
                deformatter.SetHashAlgorithm("SHA256");

                // Verify the signature
                return deformatter.VerifySignature(hash, signature);
            }
        }
        private string GetResourceFileText(string filename, string assemblyName)
        {
            string result = string.Empty;
            // A missing resource yields a null stream, and the StreamReader constructor then
            // throws ArgumentNullException.
            using (Stream stream = this.GetType().Assembly.GetManifestResourceStream(assemblyName + "." + filename))
            {
                using (StreamReader sr = new StreamReader(stream))
                {
                    result = sr.ReadToEnd();
                }
            }
            return result;
        }
        public RSAParameters getPublicKey()
        {
            var key = GetResourceFileText(PublicKeyFileName, 
                Assembly.GetExecutingAssembly().GetName().Name+"."+PublicKeyFolderName);
            
            // FromXmlString expects the RSA XML key format; exporting without private parameters
            // keeps only the modulus and exponent.
            RSA no = RSA.Create();
            no.FromXmlString(key);
            return no.ExportParameters(includePrivateParameters:false);
            
        }
        

        
        private bool LicenseFileExists(string licenseFilePath)
        {
            // A null or empty path counts as absent instead of being passed to File.Exists.
            if (String.IsNullOrEmpty(licenseFilePath))
            {
                return false;
            }

           
            return File.Exists(licenseFilePath);
        }
        

       

        public LicenseContainer GetLicenseInformation(string licenseFilePath)
        {
            var licenseContainer = new LicenseContainer();
            var licenseDetail = new License();
            // Returning null for a missing file lets ValidateLicense report LicenseInvalid without
            // an exception.
            if (!LicenseFileExists(licenseFilePath))
            {
                return null;
            }

            try
            {
                // Only the fields copied below reach the returned License, and everything else in
                // the file is dropped before signature verification; a missing License object
                // throws and is handled by the catch.
                LicenseContainer licenseFile =  JsonConvert.DeserializeObject<LicenseContainer>(File.ReadAllText(licenseFilePath));
                licenseContainer.Signature = licenseFile.Signature;
                License license = licenseFile.License;
                licenseDetail.Id = license.Id;
                var products = license.Products.ToArray();
                var validProductsList = new List<string>();
                for (int i = 0; i < products.Length; i++)
                {
                    var product = products[i].ToString().ToLower();
                    // Names are compared in lowercase, but the stored name keeps the file's
                    // casing, so duplicates are detected by exact string: SmartHub listed twice is
                    // kept once, while SmartHub and smarthub are both kept.
                    if (product == "smarthub" ||
                        product == "connectivityhub" ||
                        product == "autoclassifier" ||
                        product == "smartpreviews")
                    {
                        if (!validProductsList.Contains(products.GetValue(i).ToString()))
                        {
                            validProductsList.Add(products.GetValue(i).ToString());
                        }
                    }
                }
                licenseDetail.Products = validProductsList.ToArray();
                licenseDetail.CustomerName = license.CustomerName;
                string dateFormat =(license.DateFormat);
                licenseDetail.DateFormat = dateFormat;
                var generatedAt = license.GeneratedOn;
                // GeneratedOn keeps its original string only when it parses with the license's own
                // DateFormat; otherwise it becomes empty.
                if(DateTime.TryParseExact(generatedAt, dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None,
                    out var generatedOn))
                {
                    licenseDetail.GeneratedOn = generatedAt;
                }
                else
                {
                    licenseDetail.GeneratedOn = string.Empty;
                }
                var endsAt = license.EndsOn;
                if (DateTime.TryParseExact(endsAt, dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None,
                        out var endsOn))
                {

                    licenseDetail.EndsOn = endsAt;
                }
                else
                {
                    // A null EndsOn makes ValidateLicense leave ExpirationDate unset.
                    licenseDetail.EndsOn = null;
                }
                // Maps any casing of the four known types to the enum name, and anything else to
                // an empty string, which ValidateLicense reports as an invalid format; a null Type
                // throws here and is rethrown below.
                switch (license.Type.ToLower())
                {
                    case "freepoc":
                        licenseDetail.Type = Type.FreePOC.ToString();
                        break;
                    case "paidpoc":
                        licenseDetail.Type = Type.PaidPOC.ToString();
                        break;
                    case "subscription":
                        licenseDetail.Type = Type.Subscription.ToString();
                        break;
                    case "internal":
                        licenseDetail.Type = Type.Internal.ToString();
                        break;
                    default:
                        licenseDetail.Type = "";
                        break;
                }
                // Negative values are clamped to 0; for example, -3 becomes 0, so the grace window
                // never starts after EndsOn.
                licenseDetail.GracePeriodInDays = license.GracePeriodInDays>0?license.GracePeriodInDays:0;
                licenseDetail.ActivationState = license.ActivationState;
                licenseContainer.License = licenseDetail;

                return licenseContainer;
            }
            catch(Exception ex)
            {
                // Deserialization and missing-field failures are logged here and then propagate to
                // the caller.
                _logger.Error("Error in fetching license information.", ex);
                throw ex;
            }
        }
    }
}
