using System;
using System.IO;

namespace RallaRen.LongitudePreviewServices.LongitudeFetcherInterface
{
    /// <summary>
    /// The document a fetcher is asked for: its address, the address search returned for it, and
    /// the connector's own address where one is known.
    /// </summary>
    public class FetcherRequestItemData
    {
        public string DocumentUri { get; set; }

        public string SearchUri { get; set; }

        public string ConnectorUri { get; set; }
    }

    public class FetcherItemMetaData
    {
        public FetcherItemMetaData(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; set; }
    }

    /// <summary>
    /// A fetched document: its file name and content.
    /// </summary>
    public class FetcherItemResponseMessage
    {
        public FetcherItemResponseMessage()
        {
        }

        public FetcherItemResponseMessage(FetcherItemMetaData metaData, Stream fileByteStream)
        {
            MetaData = metaData;
            FileByteStream = fileByteStream;
        }

        public FetcherItemMetaData MetaData { get; set; }

        public Stream FileByteStream { get; set; }
    }

    /// <summary>
    /// The address or parameters given to a fetcher are missing or wrong, or the document could not be read.
    /// </summary>
    public class FetcherInputDataException : Exception
    {
        public FetcherInputDataException(string message)
            : base(message)
        {
        }

        public FetcherInputDataException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>A name and its value; a value type, so FirstOrDefault over none gives one with null name and value.</summary>
    public struct NameValuePair<TName, TValue>
    {
        public NameValuePair()
        {
        }

        public NameValuePair(TName key, TValue value)
        {
            Key = key;
            Value = value;
        }

        public TName Key { get; set; }

        public TValue Value { get; set; }
    }
}
