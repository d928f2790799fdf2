/*
 * Adds two custom HTTP headers to each outgoing non-GET WCF client request. A fresh random AES key
 * and padding string are made per request, and the current UTC tick count is encrypted with them
 * through CryptoUtils.Encrypt into PreviewSecurityHeader. Both secrets are RSA-encrypted with the
 * tenant certificate's public key into EncryptionKeys, so only the holder of the matching private
 * key can recover them. Headers already present on the request keep their values.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using SmartPreviewAppWeb.Proxy;
using System.Security.Cryptography;
using System;
using SmartPreview.Common.Utils;
using SmartPreviewAppWeb.Caching;

namespace SmartPreviewAppWeb.Authorization
{
    public class AuthorizationInspector : IClientMessageInspector
    {
        private const string SecurityHeader = "PreviewSecurityHeader";
        private const string EncryptionKeys = "EncryptionKeys";
        private const string DELIMETER = "##;##";
        private const int AESSize = 128;

        private TenantEndpoint _tenant;

        public AuthorizationInspector(TenantEndpoint tenant)
        {
            _tenant = tenant;

        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
        }

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            HttpRequestMessageProperty httpRequest;
            object httpRequestProperty;
            // GET requests return before any key material is made, so they carry neither header.
            if (request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out httpRequestProperty))
            {
                httpRequest = httpRequestProperty as HttpRequestMessageProperty;
                if (!string.IsNullOrEmpty(httpRequest.Method)
                   && string.Equals("GET", httpRequest.Method, StringComparison.OrdinalIgnoreCase))
                    return null;
            }


            // GetRSAPublicKey returns null for a certificate without an RSA key, which stops the
            // request here.
            var certificatePublicKey = _tenant.Certificate.GetRSAPublicKey();
            if (certificatePublicKey == null)
            {
                throw new Exception("No valid cert was found");
            }

            var prop = new KeyValuePair<string, string>();
            var securityHeader = ComposeSecurityHeader(out prop);

            // prop.Key holds the padding string and prop.Value holds the base64 AES key. So aesKey
            // is the encrypted decoding of the padding and aesIV is that of the key. The 16 hex
            // characters of the padding are valid base64 and decode to 12 bytes.
            var aesKey = certificatePublicKey.Encrypt(Convert.FromBase64String(prop.Key), RSAEncryptionPadding.OaepSHA1);

            var aesIV = certificatePublicKey.Encrypt(Convert.FromBase64String(prop.Value), RSAEncryptionPadding.OaepSHA1);


            if (request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out httpRequestProperty))
            {
                httpRequest = httpRequestProperty as HttpRequestMessageProperty;
                if (string.IsNullOrEmpty(httpRequest.Headers[SecurityHeader]))
                {
                    httpRequest.Headers[SecurityHeader] = securityHeader;
                }
                if (string.IsNullOrEmpty(httpRequest.Headers[EncryptionKeys]))
                {
                    // The header value is base64 of the first ciphertext, then the ##;##
                    // delimiter, then base64 of the second ciphertext.
                    httpRequest.Headers[EncryptionKeys] = Convert.ToBase64String(aesKey) + DELIMETER + Convert.ToBase64String(aesIV);
                }
            }
            else
            {
                // With no HTTP property on the message yet, a new one holding both headers is
                // attached under the standard property name.
                httpRequest = new HttpRequestMessageProperty();
                httpRequest.Headers.Add(SecurityHeader, securityHeader);
                httpRequest.Headers.Add(EncryptionKeys, Convert.ToBase64String(aesKey) + DELIMETER + Convert.ToBase64String(aesIV));
                request.Properties.Add(HttpRequestMessageProperty.Name, httpRequest);
            }
            return null;
        }

        private string ComposeSecurityHeader(out KeyValuePair<string, string> aesProp)
        {
            string timestamp;
            string padding;
            string key;
            string securityHeader;
            DateTime dtNow = DateTime.Now;
            dtNow = dtNow.ToUniversalTime();
            // The tick count of the UTC time, as a decimal string, is the plaintext of the
            // security header.
            timestamp = dtNow.Ticks.ToString();
            padding = Guid.NewGuid().ToString("N").Substring(0, 16);
            // AESSize / 8 gives 16 random bytes, a 128-bit key, which base64-encodes to 24
            // characters.
            byte[] keyBytes = new byte[AESSize / 8];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(keyBytes);
            }
            key = Convert.ToBase64String(keyBytes);
            aesProp = new KeyValuePair<string, string>(padding, key);
            securityHeader = CryptoUtils.Encrypt(timestamp, key, padding);

            return securityHeader;
        }

        public static string EncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes = System.Text.Encoding.UTF8.GetBytes(toEncode);
            return System.Convert.ToBase64String(toEncodeAsBytes);
        }

        
    }
}
