using System;
using SmartPreview.Common.Security;
using Xunit;

namespace Contracts.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void SingleServerEncryptorRoundTripsWithMachineKeys()
        {
            Environment.SetEnvironmentVariable("RallaRenSecurityEncriptionKey", "test-key-7f3a");
            Environment.SetEnvironmentVariable("RallaRenSecuritySaltKey", "test-salt-91c2");
            const string plain = "Data Source=localhost;Initial Catalog=Config";

            string cipher = SingleServerEncryptor.Encrypt(plain);

            Assert.NotEqual(plain, cipher);
            Assert.Equal(plain, SingleServerEncryptor.Decrypt(cipher));
            Assert.Equal(cipher, SingleServerEncryptor.Encrypt(cipher));
            Assert.Equal(plain, SingleServerEncryptor.Decrypt(plain));
        }
    }
}
