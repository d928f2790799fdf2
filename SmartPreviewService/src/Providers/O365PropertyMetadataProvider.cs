/*
 * Supplies document property metadata for preview requests without querying any store.
 * GetDocumentPropertyData builds values directly from the URIs it is given.
 * GetDocumentsPropertyData ignores its arguments on success and instead reads the raw incoming WCF
 * request message, parsing each ItemUrls child as a JSON DocumentInformation. If that fails, it
 * falls back to placeholders built from the passed URIs. It depends on OperationContext.Current,
 * so it only works inside a WCF operation.
 */
using RallaRen.Library.Entities;
using RallaRen.LongitudePreviewServices.PreviewService.Interfaces;
using Newtonsoft.Json;
using SmartPreviewService.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml;
using RallaRen.DocumentPreview.Common;
using RallaRen.LongitudePreviewServices.PreviewService;
using RallaRen.DocumentPreview.WebServices.DTO;

namespace SmartPreviewService.Providers
{
    public class O365PropertyMetadataProvider : IPropertyMetadataProvider
    {
        private JavaScriptSerializer jsSerializer;
        /// <summary>
        /// Both column names are fixed in the constructor and used as property names by Build.
        /// </summary>
        string escbasecrawlurlColumnName ;
        string originalPathColumnName ;

        public O365PropertyMetadataProvider()
        {
            jsSerializer = new JavaScriptSerializer();
            escbasecrawlurlColumnName = "escbasecrawlurl";
            originalPathColumnName = "originalpath";
        }

        public System.Collections.Generic.List<PropertyData> GetDocumentPropertyData(string documentUri, string searchUri, string[] requestedProperties, string applicationProxyName)
        {
            List<PropertyData> result = new List<PropertyData>();
            if (documentUri.StartsWith("spworks://", StringComparison.InvariantCultureIgnoreCase))
                result.Add(Build(escbasecrawlurlColumnName, documentUri));
            result.Add(Build(originalPathColumnName, searchUri));
            return result;
        }


        private PropertyData Build(string propertyName, string propertyValue)
        {
            PropertyData propData = new PropertyData();
            propData.Name = propertyName;

            // The string is wrapped in a PropertyValue and serialized, and those bytes become
            // RawValue.
            PropertyValue propValue = PropertyValue.CreatePropertyValue(propertyValue);

            propData.RawValue = PropertyMetadataUtility.GetBytes(propValue.Serialize());

            return propData;
        }

        public List<DocumentInformation> GetDocumentsPropertyData(IEnumerable<string> documentUris, IEnumerable<string> requestedProperties, string applicationProxyName)
        {
            try
            {
                // The whole request message is rendered to a string and parsed again as XML.
                // documentUris is only used in the catch fallback.
                var msgData = OperationContext.Current.RequestContext.RequestMessage.ToString();
                // A null XmlResolver stops LoadXml from fetching external DTDs or entities.
                var message = new XmlDocument() { XmlResolver = null };
                message.LoadXml(msgData);

                return GetRequestedProperties(message);

            }
            catch (Exception ex)
            {
                PreviewLogger.Instance.Error("[O365PropertyMetadataProvider][GetDocumentsPropertyData] error: ", ex);
                // Reached on any failure, including errors passed on by GetRequestedProperties.
                // Each given URI then comes back with only Url set and
                // FileSize 1.
                return documentUris.Select(i => new DocumentInformation() { Url = i, FileSize = 1 }).ToList();
            }
        }

        private List<DocumentInformation> GetRequestedProperties(XmlDocument requestData)
        {
            try
            {
                var requestedProperties = new List<DocumentInformation>();
                // A missing ItemUrls element throws here, and the error is passed on to the caller.
                var xNodeList = requestData.DocumentElement["ItemUrls"].ChildNodes;

                var serializerSettings = new JsonSerializerSettings { DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.Utc };

                foreach (XmlNode node in xNodeList)
                {
                    // Dates in the JSON are read as UTC. If a child's text is the JSON literal
                    // null, parsedData is null and the next line throws, which sends the caller to
                    // its fallback.
                    var parsedData = JsonConvert.DeserializeObject<DocumentInformation>(node.InnerText, serializerSettings);
                    // Url is decoded after parsing. For example, "a%20b" becomes "a b".
                    parsedData.Url = HttpUtility.UrlDecode(parsedData.Url);
                    requestedProperties.Add(parsedData);
                }

                return requestedProperties;
            }
            catch (Exception ex)
            {
                PreviewLogger.Instance.Error("[O365PropertyMetadataProvider][GetRequestedProperties] error: ", ex);
                // Rethrows after logging so the caller logs the error again and returns its
                // placeholder list.
                throw;
            }
        }
    }
}
