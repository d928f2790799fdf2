/*
 * Registers id generation with dependency injection. The caller's delegate turns the
 * configuration-backed builder into AutoNumberOptions once, during registration. Two singletons
 * are then added: a blob-backed optimistic data store, and a UniqueIdGenerator that uses that
 * store together with the same options.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure
{
    public static class ServiceCollectionExtensions
    {
        private const string AutoNumber =  "AutoNumber";

        public static IServiceCollection AddAutoNumber(this IServiceCollection services,
            IConfiguration configuration, Func<AutoNumberOptionsBuilder, AutoNumberOptions> builder)
        {
            if (builder == null)
            {
                throw new ArgumentNullException(nameof(builder));
            }

            // Build AutoNumberOptionsBuilder
            var autoNumberOptionsBuilder = new AutoNumberOptionsBuilder(configuration);
            var options = builder(autoNumberOptionsBuilder);

            // Create our AutoNumber services
            services.AddSingleton<IOptimisticDataStore, BlobOptimisticDataStore>(x =>
            {
                global::Azure.Storage.Blobs.BlobServiceClient blobServiceClient = null;
                // The client is chosen in this order. An explicit BlobServiceClient is used first.
                // If there is none and no connection string is set, a BlobServiceClient registered
                // in the container is used. Otherwise a client is built from the connection
                // string.
                if (options.BlobServiceClient != null)
                {
                    blobServiceClient = options.BlobServiceClient;
                }
                else if (options.StorageAccountConnectionString == null)
                {
                    // GetService returns null when no client is registered, and that null is
                    // passed on to the data store.
                    blobServiceClient = x.GetService<global::Azure.Storage.Blobs.BlobServiceClient>();
                }
                else
                {
                    blobServiceClient = new global::Azure.Storage.Blobs.BlobServiceClient(options.StorageAccountConnectionString);
                }

                return new BlobOptimisticDataStore(blobServiceClient, options.StorageContainerName);
            });
            // Both singletons are created on first resolution, so the blob client is chosen then,
            // not during AddAutoNumber.
            services.AddSingleton<IUniqueIdGenerator, UniqueIdGenerator>(x => new UniqueIdGenerator(x.GetService<IOptimisticDataStore>(), options));

            return services;
        }
    }
}
