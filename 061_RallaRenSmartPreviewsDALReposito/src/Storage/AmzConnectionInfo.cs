using Amazon;

namespace RallaRen.SmartPreviews.DAL.Repositories.Amazon.Storage
{
    public class AmzConnectionInfo
    {
        /// <summary>
        /// Expects "accessKey;secretKey;bucket;region" with at least four parts; fewer parts throw
        /// an index exception.
        /// </summary>
        public AmzConnectionInfo(string amzConnectionString)
        {
            var keys = amzConnectionString.Split(';');
            AccessKey = keys[0];
            SecretKey = keys[1];
            BucketName = keys[2];
            RegionEndpoint = RegionEndpoint.GetBySystemName(keys[3]);
        }

        public string AccessKey { get; }
        public string SecretKey { get; }
        public string BucketName { get; }
        public RegionEndpoint RegionEndpoint { get; set; }
    }
}
