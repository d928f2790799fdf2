/*
 * Wraps a UniqueIdGenerator backed by a BlobOptimisticDataStore over the given blob container,
 * exposing only NextId for a scope name.
 */
using System;
using Azure.Storage.Blobs;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure.Utils
{
    internal class IdentityFieldGenerator
    {
        private static readonly Type _blobOptimisticDataStoreType = typeof(BlobOptimisticDataStore);
        private static readonly Type _uniqueIdGeneratorType = typeof(UniqueIdGenerator);

        /// <summary>
        /// Held as dynamic, so the NextId call is bound at run time.
        /// </summary>
        private dynamic _uniqueIdGenerator;

        public IdentityFieldGenerator(BlobServiceClient blobServiceClient, string containerName)
        {
            var blobOptimisticDataStore = new BlobOptimisticDataStore(blobServiceClient, containerName);
            _uniqueIdGenerator = new UniqueIdGenerator((IOptimisticDataStore)blobOptimisticDataStore);
        }

        public long NextId(string scopeName)
        {
            // The dynamically bound result is converted to long on return.
            return _uniqueIdGenerator.NextId(scopeName);
        }
    }
}
