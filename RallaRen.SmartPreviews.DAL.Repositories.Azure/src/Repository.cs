/*
 * Base for the Azure repositories: holds the storage connection string and runs the one-time SDK
 * setup on construction. It also provides URL hashing and unique ids drawn from a generator shared
 * per connection string.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Azure.Storage.Blobs;
using RallaRen.SmartPreviews.DAL.Repositories.Azure.Utils;
using RallaRen.Longitude.Logging;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure
{
    public abstract class Repository
    {
        protected readonly string _connectionString;
        /// <summary>
        /// Static, so every repository on the same connection string shares one generator.
        /// </summary>
        private static ConcurrentDictionary<string, IdentityFieldGenerator> _uniqueIdGenerators = new ConcurrentDictionary<string, IdentityFieldGenerator>();

        protected Repository(string connectionString, ILogManager logManager)
        {
            _connectionString = connectionString;

            AzureSdkInitializer.Ensure(logManager);
        }

        protected int GenerateNextUniqueId(string tableName) => (int)UniqueIdGenerator.NextId(tableName);

        /// <summary>
        /// Normalizes to Unicode form C before hashing, so differently composed forms of the same
        /// text map to one key. The result is 32 lowercase hex characters.
        /// </summary>
        protected string CalculateMd5(string data)
        {
            using var md5Hasher = MD5.Create();
            var hashed = md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(data.Normalize()));
            return HashToString(hashed);
        }

        protected string HashToString(byte[] hash)
        {
            // BitConverter yields "0A-FF"; removing the dashes and lowercasing gives "0aff".
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        protected static class KnownColumnName
        {
            public const string PartitionKey = "PartitionKey";
            public const string RowKey = "RowKey";
        }

        private IdentityFieldGenerator UniqueIdGenerator =>
            _uniqueIdGenerators.GetOrAdd(_connectionString, key =>
                new IdentityFieldGenerator(new BlobServiceClient(_connectionString), "unique-ids"));
    }
}
