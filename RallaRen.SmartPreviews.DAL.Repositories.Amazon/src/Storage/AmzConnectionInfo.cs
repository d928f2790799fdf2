using Amazon;

namespace RallaRen.SmartPreviews.DAL.Repositories.Amazon.Storage
{
    public class AmzConnectionInfo
    {
        /// <summary>
        /// Expects "accessKey;secretKey;bucket;region" with at least four parts; fewer parts throw
        /// an index exception. An optional fifth and sixth part give the S3 and DynamoDB service URLs
        /// of a server other than Amazon's, such as one on this machine.
        /// </summary>
        public AmzConnectionInfo(string amzConnectionString)
        {
            var keys = amzConnectionString.Split(';');
            AccessKey = keys[0];
            SecretKey = keys[1];
            BucketName = keys[2];
            RegionEndpoint = RegionEndpoint.GetBySystemName(keys[3]);
            S3ServiceUrl = keys.Length > 4 ? keys[4] : null;
            DynamoDbServiceUrl = keys.Length > 5 ? keys[5] : null;
        }

        public string AccessKey { get; }
        public string SecretKey { get; }
        public string BucketName { get; }
        public RegionEndpoint RegionEndpoint { get; set; }
        public string S3ServiceUrl { get; }
        public string DynamoDbServiceUrl { get; }
    }
}
