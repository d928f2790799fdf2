/*
 * Keeps named values in a DynamoDB table whose name is the bucket name plus "_CounterTable". The
 * table's string hash key is AName and its value attribute is ACounter.
 * CreateTableCounterAndFillAsync has to run first: it creates the table, waits until it is active,
 * then seeds five counters at 0 and a Version item holding a string. After that, GenerateIdAsync
 * atomically increments a counter and returns the new number. GetVersionAsync and PutVersionAsync
 * read and overwrite a string kept under the same attribute, and DeleteCounterAsync drops the
 * whole table.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;

namespace RallaRen.SmartPreviews.DAL.Repositories.Amazon.Storage
{
    public class AmzDynamoStorage
    {
        // These constants are common and can be used by for both putting and getting:
        private const string TableName = "CounterTable";
        /// <summary>
        /// Item keys seeded by CreateTableCounterAndFillAsync; every one except Version holds a
        /// numeric counter.
        /// </summary>
        private const string DocumentContainer = "DocumentContainer";
        private const string Document = "Document";
        private const string Page = "Page";
        private const string Resource = "Resource";
        private const string Meta = "Meta";
        private const string Version = "Version";

        /// <summary>
        /// AName is the table's only key attribute, so there is one item per entity name; ACounter
        /// holds a number for counters and a string for the Version item.
        /// </summary>
        private const string AName = "AName";
        private const string ACounter = "ACounter";
       
        private readonly AmzConnectionInfo _amzConnectionInfo;
        private readonly AmazonDynamoDBClient _client;

        public AmzDynamoStorage(AmzConnectionInfo amzConnectionInfo)
        {
            _amzConnectionInfo = amzConnectionInfo;

            var basicCredentials = new BasicAWSCredentials(_amzConnectionInfo.AccessKey, _amzConnectionInfo.SecretKey);      
            // When a service URL is configured the client talks to that URL, and the region's
            // SystemName is still used to sign requests; otherwise the region endpoint alone
            // selects the service.
            _client = string.IsNullOrEmpty(_amzConnectionInfo.DynamoDbServiceUrl)
                ? new AmazonDynamoDBClient(basicCredentials, _amzConnectionInfo.RegionEndpoint)
                : new AmazonDynamoDBClient(basicCredentials, new AmazonDynamoDBConfig { ServiceURL = _amzConnectionInfo.DynamoDbServiceUrl, AuthenticationRegion = _amzConnectionInfo.RegionEndpoint.SystemName });
        }

        /// <summary>
        /// DynamoDB's ADD treats a missing attribute as 0 and UpdateItem creates a missing item. So
        /// after seeding Document at 0, the first call returns 1 and the next returns 2, and an
        /// unseeded name also starts at 1. UPDATED_NEW returns the value after the increment, which
        /// is what gets parsed; int.Parse throws once the stored number exceeds the int range.
        /// </summary>
        public async Task<int> GenerateIdAsync(string entityName)
        {
            if (string.IsNullOrEmpty(entityName))
            {
                throw new ArgumentNullException(nameof(entityName));
            }

            var request = new UpdateItemRequest
            {
                TableName = MakeTableName(),
                UpdateExpression = "ADD ACounter :incr",
                ReturnValues = global::Amazon.DynamoDBv2.ReturnValue.UPDATED_NEW
            };
            request.Key.Add(AName, new AttributeValue(entityName));
            request.ExpressionAttributeValues.Add(":incr", new AttributeValue { N = "1" });
            request.UpdateExpression = "ADD ACounter :incr";

            var response = await _client.UpdateItemAsync(request);

            return int.Parse(response.Attributes[ACounter].N);
        }

        /// <summary>
        /// Reads ACounter as a string value, so this suits items stored with S, such as Version; a
        /// numeric counter item carries no string value here.
        /// </summary>
        public async Task<string> GetVersionAsync(string entityName)
        {
            var request = new GetItemRequest
            {
                TableName = MakeTableName(),
                Key = new Dictionary<string, AttributeValue>
                    {
                        { AName, new AttributeValue { S = entityName} }
                    }
            };

            GetItemResponse response = await _client.GetItemAsync(request);
            // A non-OK status becomes a plain Exception naming the status code.
            if (response.HttpStatusCode != HttpStatusCode.OK)
            {
                throw new Exception($"GetVersionAsync: status code - {response.HttpStatusCode}");
            }

            return response.Item[ACounter].S;
        }

        /// <summary>
        /// Goes through PutItem, so the whole item under this name is replaced by the new string
        /// value.
        /// </summary>
        public async Task PutVersionAsync(string entityName, string value)
        {
            var response = await CreateOrUpdateItemAsync(entityName, new AttributeValue { S = value });
            if (response.HttpStatusCode != HttpStatusCode.OK)
            {
                throw new Exception($"PutVersionAsync: status code - {response.HttpStatusCode}");
            }
        }

        /// <summary>
        /// Order matters: the table must be active before the puts, which is why CreateCounterAsync
        /// waits for it. Each counter is then written as the number 0 and Version as the given
        /// string.
        /// </summary>
        public async Task CreateTableCounterAndFillAsync(string ver)
        {
            AttributeValue defaultValue = new AttributeValue { N = "0" };
            AttributeValue version = new AttributeValue { S = ver };
            await CreateCounterAsync();
            await CreateOrUpdateItemAsync(DocumentContainer, defaultValue);
            await CreateOrUpdateItemAsync(Document, defaultValue);
            await CreateOrUpdateItemAsync(Page, defaultValue);
            await CreateOrUpdateItemAsync(Resource, defaultValue);
            await CreateOrUpdateItemAsync(Meta, defaultValue); 
            await CreateOrUpdateItemAsync(Version, version); 
        }

        /// <summary>
        /// Removes the entire table, and with it every counter and the stored version.
        /// </summary>
        public async Task DeleteCounterAsync()
        {
            var response = await _client.DeleteTableAsync(new DeleteTableRequest() { TableName = MakeTableName() });

            if (response.HttpStatusCode != HttpStatusCode.OK)
            {
                throw new Exception($"DeleteCounterAsync: status code - {response.HttpStatusCode}");
            }
        }

        /// <summary>
        /// For example, bucket "previews" gives "previews_CounterTable", so each bucket has its own
        /// set of counters.
        /// </summary>
        private string MakeTableName()
        {
            return _amzConnectionInfo.BucketName + "_" + TableName;
        }

        /// <summary>
        /// Provisions 10 read and 10 write units and a single string hash key on AName. The method
        /// returns only after WaitForTable reports the table active.
        /// </summary>
        private async Task CreateCounterAsync()
        {
            CreateTableResponse response = await _client.CreateTableAsync(new CreateTableRequest()
            {
                TableName = MakeTableName(),
                ProvisionedThroughput = new ProvisionedThroughput { ReadCapacityUnits = 10, WriteCapacityUnits = 10 },
                KeySchema = new List<KeySchemaElement>() { new KeySchemaElement() { AttributeName = AName, KeyType = KeyType.HASH } },
                AttributeDefinitions = new List<AttributeDefinition>() { new AttributeDefinition() { AttributeName = AName, AttributeType = ScalarAttributeType.S } }
            });

            if (response.HttpStatusCode != HttpStatusCode.OK)
            {
                throw new Exception($"CreateCounterAsync: status code - {response.HttpStatusCode}");
            }
            await WaitForTable(_client, response);
        }

        /// <summary>
        /// Polls every 2 seconds with no upper limit until the table status is ACTIVE; the first
        /// check happens after the first delay.
        /// </summary>
        private static async Task WaitForTable(IAmazonDynamoDB client, CreateTableResponse response)
        {
            DescribeTableRequest describeTableRequest = new DescribeTableRequest()
                { TableName = response.TableDescription.TableName };
            const int sleepDuration = 2000; // 2 seconds
            TableStatus status;
            do
            {
                await Task.Delay(sleepDuration);
                var describeTableResponse = await client.DescribeTableAsync(describeTableRequest);
                status = describeTableResponse.Table.TableStatus;
            } while (status != TableStatus.ACTIVE);
        }

        /// <summary>
        /// PutItem writes a complete item, replacing any existing item with the same AName, which
        /// resets a counter to the given value.
        /// </summary>
        private async Task<PutItemResponse> CreateOrUpdateItemAsync(string entityName, AttributeValue attributeValue)
        {
            var request = new PutItemRequest
            {
                TableName = MakeTableName(),
                Item = new Dictionary<string, AttributeValue>()
                {
                    { AName, new AttributeValue { S = entityName } },
                    { ACounter, attributeValue }
                }
            };
            return await _client.PutItemAsync(request);
        }
    }
}
