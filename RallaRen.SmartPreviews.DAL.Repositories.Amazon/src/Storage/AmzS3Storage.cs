/*
 * Wraps one S3 bucket named by a semicolon-separated connection string and stores items under
 * string keys, with an AmzDynamoStorage built from the same connection info. On write, objects are
 * serialized to JSON and compressed, and byte arrays are compressed as they are. The readers
 * decompress again, so a value must be read with the getter that matches how it was written.
 * Listing methods page through ListObjectsV2 with continuation tokens, and GetObjectsAsync turns
 * the listed keys into a distinct set by regex before fetching each one. The bucket setup methods
 * check the name, refuse an existing bucket and create it, together with the root containers
 * folder and a counter table. Many methods log failures through the optional logger and rethrow
 * them.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.IO;
using Amazon.S3.Model;
using Amazon.S3.Util;
using RallaRen.Longitude.Logging;
using RallaRen.SmartPreviews.DAL.Repositories.Amazon.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace RallaRen.SmartPreviews.DAL.Repositories.Amazon.Storage
{
    public class AmzS3Storage
    {
        /// <summary>
        /// Used as the bucket of most requests; it holds the same value as the connection info's
        /// bucket name, which the two counting methods read instead.
        /// </summary>
        protected readonly string BucketName;
        public IAmazonS3 Client { get; }

        private readonly AmzDynamoStorage _amzDynamoStorage;
        private readonly AmzConnectionInfo _amzConnectionInfo;
        public ILongitudeLog Logger { get; }

        /// <summary>
        /// The connection string is parsed first, so one with fewer than four semicolon parts
        /// throws before any client exists. Both the S3 client and the Dynamo storage are built
        /// from the same parsed values.
        /// </summary>
        public AmzS3Storage(string amzConnectionString, ILogManager logManager)
        {
            _amzConnectionInfo = new AmzConnectionInfo(amzConnectionString);
            BucketName = _amzConnectionInfo.BucketName;

            Client = CreateClient(_amzConnectionInfo.AccessKey, _amzConnectionInfo.SecretKey, _amzConnectionInfo.RegionEndpoint, _amzConnectionInfo.S3ServiceUrl);
            _amzDynamoStorage = new AmzDynamoStorage(_amzConnectionInfo);

            // Logger stays null when no log manager is given, and the methods below then skip
            // their log calls.
            Logger = logManager?.GetLogger(GetType());
        }

        /// <summary>
        /// Calculating the total size of all items in the bucket
        /// </summary>
        /// <returns>total size of bucket in bytes</returns>
        public async Task<long> SizeOfBucket()
        {
            // Sums object sizes page by page; an empty bucket returns 0.
            long totalSize = 0;
            string continuationToken = null;

            do
            {
                ListObjectsV2Request request = new ListObjectsV2Request { BucketName = _amzConnectionInfo.BucketName, ContinuationToken = continuationToken };

                ListObjectsV2Response response = await Client.ListObjectsV2Async(request);

                foreach (S3Object entry in response.S3Objects)
                {
                    totalSize += entry.Size;
                }
                // A null continuation token marks the last page and ends the loop.
                continuationToken = response.NextContinuationToken;
            } while (continuationToken != null); ;

            return totalSize;
        }

        /// <summary>
        ///  Counting the document directory objects in the bucket
        /// </summary>
        /// <returns>total number of document directories in the bucket</returns>
        public async Task<int> ObjectsInBucket()
        {
            int objectCount = 0;
            string continuationToken = null;

            do
            {
                ListObjectsV2Request request = new ListObjectsV2Request
                {
                    BucketName = _amzConnectionInfo.BucketName,
                    ContinuationToken = continuationToken
                };

                // Only keys like containers/5/documents/12/ count, the trailing-slash objects
                // written for each document; containers/5/documents/12/pages/3 and
                // containers/5/documents/lucene-7 do not match.
                ListObjectsV2Response response = await Client.ListObjectsV2Async(request);
                //Counting document directories only
                objectCount += response.S3Objects.Count
                (
                    x =>
                    { return Regex.IsMatch(x.Key, @"containers\/[0-9]+\/documents\/[0-9]+\/+$"); }
                );
                continuationToken = response.NextContinuationToken;
            } while (continuationToken != null);

            return objectCount;
        }

        /// <summary>
        /// Returns the raw put response, and callers check its status code themselves.
        /// </summary>
        public async Task<PutObjectResponse> AddItemAsync<T>(string path, T item)
        {
            // if byte array, don't serialize, just compress & add
            if (item is byte[] element)
            {
                // Byte arrays are uploaded as their compressed bytes, with no content type.
                PutObjectRequest putRequest = new PutObjectRequest
                {
                    BucketName = BucketName,
                    Key = path,
                    InputStream = new MemoryStream(element.Compress())
                };
                return await Client.PutObjectAsync(putRequest);
            }
            else
            {
                // Other items are serialized to JSON and compressed as a string; the object
                // readers reverse this by reading the body as text and decompressing it.
                PutObjectRequest putRequest = new PutObjectRequest
                {
                    BucketName = BucketName,
                    Key = path,
                    ContentBody = JsonConvert.SerializeObject(item).Compress(),
                    ContentType = "application/json"
                };
                return await Client.PutObjectAsync(putRequest);
            }
        }

        public async Task<byte[]> GetArrayAsync(string path)
        {
            // GetItemAsync has already rejected any non-200 status.
            GetObjectResponse resp = await GetItemAsync(path);
            
            using (MemoryStream ms = new MemoryStream())
            {
                // The whole body is buffered in memory before decompressing, matching the
                // byte-array branch of AddItemAsync.
                await resp.ResponseStream.CopyToAsync(ms);
                return ms.ToArray().Decompress();
            }
        }

        public async Task<T> GetObjectAsync<T>(string path)
        {
            GetObjectResponse resp = await GetItemAsync(path);

            using (StreamReader reader = new StreamReader(resp.ResponseStream))
            {
                string body = await reader.ReadToEndAsync();
                // Decompresses the text body, then deserializes it; only values written by the
                // non-byte branch of AddItemAsync read back this way.
                return JsonConvert.DeserializeObject<T>(body.Decompress());
            }
        }
        /// <summary>
        /// Provides multiple object by path & page it inside the resource
        /// </summary>
        /// <typeparam name="T">Type of item</typeparam>
        /// <param name="path">Path where item is stored</param>
        /// <returns></returns>
        public async Task<IEnumerable<T>> GetObjectsAsync<T>(string path, bool isItem, string[] cachedResources = null)
        {
            try
            {
                List<T> items = new List<T>();
                // Keys are collected first, then each object is fetched one at a time.
                IEnumerable<string> result = await GetItemsKeysAsync<T>(path, isItem, cachedResources);
                foreach (string objectKey in result)
                {
                    // Fetched directly through the client, so no status check like the one in
                    // GetItemAsync runs; empty bodies and null results are caught below instead.
                    GetObjectResponse resp = await Client.GetObjectAsync(BucketName, objectKey);

                    using (StreamReader reader = new StreamReader(resp.ResponseStream))
                    {
                        string content = await reader.ReadToEndAsync();
                        // An empty body throws rather than yielding a default item, and the catch
                        // logs and rethrows, so one bad object fails the whole call.
                        if (string.IsNullOrEmpty(content))
                        {
                            throw new Exception("GetObjectsAsync->ReadToEndAsync: Value is null or empty");
                        }

                        T item = JsonConvert.DeserializeObject<T>(content.Decompress());
                        if (item == null)
                        {
                            throw new Exception("GetObjectsAsync->DeserializeObject: Item is null");
                        }

                        items.Add(item);
                    }
                }
                return items;
            }
            catch (Exception ex)
            {
                Logger?.Error(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Throws and logs when the helper is missing; otherwise returns the instance built in the
        /// constructor.
        /// </summary>
        public AmzDynamoStorage AmzDynamoStorage
        {
            get
            {
                try
                {
                    if (_amzDynamoStorage == null)
                    {
                        throw new Exception("AmzDynamoStorage is null");
                    }
                }
                catch (Exception ex)
                {
                    Logger?.Error(ex.Message);
                    throw;
                }
                return _amzDynamoStorage;
            }
        }

        /// <summary>
        /// path and folder are joined with no separator, so path must end with "/" or be empty:
        /// ("", "containers") gives containers, and ("containers/5/documents/12/", "pages") gives
        /// containers/5/documents/12/pages. Nothing happens if the folder already exists.
        /// </summary>
        public void CreateFolder(string path, string folder)
        {
            S3DirectoryInfo dirInfo = new S3DirectoryInfo(Client, BucketName, path + folder);
            if (!dirInfo.Exists)
            {
                dirInfo.Create();
            }
        }

        #region Private Methods

        public void ValidateBucket()
        {
            try
            {
                // A false result from ValidateV2Bucket becomes an exception that is logged and
                // rethrown.
                if (!AmazonS3Util.ValidateV2Bucket(BucketName))
                {
                    string error = $"CreateBucketAsync: Bucket {BucketName} contains wrong name and can't be validated";
                    throw new Exception(error);
                }
            }
            catch (Exception ex)
            {
                Logger?.Error(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Throws when the bucket already exists and completes normally when it does not, so it can
        /// guard CreateBucketAsync; unlike its neighbours it does not log.
        /// </summary>
        public async Task BucketExistsAsync()
        {
            if (await AmazonS3Util.DoesS3BucketExistV2Async(Client, BucketName))
            {
                string error = $"CreateBucketAsync: Bucket {BucketName} already exists.";
                throw new Exception(error);
            }
        }

        public async Task CreateBucketAsync()
        {
            try
            {
                // The bucket is created in the region taken from the connection string.
                PutBucketRequest request = new PutBucketRequest { BucketName = BucketName, BucketRegionName = _amzConnectionInfo.RegionEndpoint.SystemName };
                PutBucketResponse response = await Client.PutBucketAsync(request);
                if (response.HttpStatusCode != HttpStatusCode.OK)
                {
                    throw new Exception($"CreateBucketAsync: status code - {response.HttpStatusCode}");
                }

                // The root containers folder and the counter table are created only after a 200
                // response; the table call passes a fixed argument.
                CreateFolder("", "containers");
                await _amzDynamoStorage.CreateTableCounterAndFillAsync("8.3");
                Logger?.Info($"CreateBucketAsync: Bucket: {BucketName} and a counter table are created successfully");
            }
            catch (Exception ex)
            {
                Logger?.Error(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Collects all keys of the objects that match the pattern "path" or "path/items"; 
        /// objects, that aren't items, are not used in the class, they are documents and resources
        /// </summary>
        /// <typeparam name="T">Type of the object</typeparam>
        /// <param name="path">Search pattern</param>
        /// <param name="isItem">Whether the keys are items rather than directories</param>
        /// <param name="cachedResources">List of the items that are excluded</param>
        /// <returns>List of the unique keys</returns>
        private async Task<IEnumerable<string>> GetItemsKeysAsync<T>(string path, bool isItem, string[] cachedResources = null)
        {
            try
            {
                // Pages through the listing with continuation tokens, MaxKeys 1000 per call, so all
                // keys under the prefix are returned.
                List<S3Object> objects = new List<S3Object>();
                string continuationToken = null;
                do
                {
                    ListObjectsV2Request request = new ListObjectsV2Request { BucketName = BucketName, Prefix = path, MaxKeys = 1000, ContinuationToken = continuationToken };
                    ListObjectsV2Response response = await Client.ListObjectsV2Async(request);

                    // A non-200 page aborts the whole collection.
                    if (response.HttpStatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception($"Cannot get items by key: {path}, status: {response.HttpStatusCode}");
                    }
                    objects.AddRange(response.S3Objects);
                    continuationToken = response.NextContinuationToken;
                } while (continuationToken != null);
                // path is used unescaped as a regex pattern, and the match keeps only path plus
                // its first run of digits, with a trailing "/" for directories. Example with path
                // containers/5/documents/ and isItem false: containers/5/documents/12/ and
                // containers/5/documents/12/pages/3 both map to containers/5/documents/12/, and
                // Distinct keeps one. lucene-7 gives no match and is dropped. Cached entries are
                // compared with these full keys, and a null list excludes nothing.
                return objects
                    .Select(s => Regex.Match(s.Key, isItem ? path + @"\d+" : path + @"\d+/").Value)
                    .Where(x => !string.IsNullOrWhiteSpace(x) && (cachedResources?.Contains(x) != true))
                    .Distinct();
            }
            catch (Exception ex)
            {
                Logger?.Error(ex.Message);
                throw;
            }
        }
        private async Task<GetObjectResponse> GetItemAsync(string path)
        {
            try
            {
                GetObjectResponse resp = await Client.GetObjectAsync(new GetObjectRequest
                {
                    BucketName = BucketName,
                    Key = path
                });

                // Any status other than 200 throws, and the catch logs the message and rethrows.
                if (resp.HttpStatusCode != HttpStatusCode.OK)
                {
                    throw new Exception($"Cannot get item by key: {path}, status: {resp.HttpStatusCode}");
                }

                return resp;
            }
            catch (Exception ex)
            {
                Logger?.Error(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// A null or empty service URL selects the regular regional client; any other value points
        /// the client at that URL instead.
        /// </summary>
        private static IAmazonS3 CreateClient(string accessKey, string secretKey, RegionEndpoint endpoint, string serviceUrl)
        {
            if (string.IsNullOrEmpty(serviceUrl))
            {
                return new AmazonS3Client(accessKey, secretKey, endpoint);
            }

            // Another server is addressed by path, as bucket host names don't resolve there.
            return new AmazonS3Client(accessKey, secretKey, new AmazonS3Config { ServiceURL = serviceUrl, ForcePathStyle = true, AuthenticationRegion = endpoint.SystemName });
        }

        #endregion
    }
}
