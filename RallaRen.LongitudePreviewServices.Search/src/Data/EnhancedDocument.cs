using RallaRen.Longitude.Logging;
using RallaRen.Longitude.Logging.SharePoint;

namespace RallaRen.LongitudePreviewServices.Search.Data
{
    /// <summary>
    /// Links a Longitude identifier to the SharePoint item that carries it; the item is assigned
    /// after construction by the owning EnhancedItem.
    /// </summary>
    public class EnhancedDocument
    {
        private static readonly ILongitudeLog Logger = new ASLogManager().GetLogger(typeof(EnhancedDocument));

        private string m_LongitudeId;
        private SharePointItem m_SharePointItem;

        public EnhancedDocument(string longitudeId)
        {
            m_LongitudeId = longitudeId;
        }

        public string LongitudeId
        {
            get { return m_LongitudeId; }
        }

        public SharePointItem SharePointItem
        {
            get { return m_SharePointItem; }
            // Internal setter so only the owning item can bind itself to the document.
            internal set { m_SharePointItem = value; }
        }
    }

    /* This is the document we need to use internally when there's no document bound
     * to an enhanced item. It's an Empty object instead of a Null. 
     * */
    class NonExistingDocument : EnhancedDocument
    {
        /// <summary>
        /// Uses an empty identifier so callers get an object rather than null.
        /// </summary>
        public NonExistingDocument() : base(string.Empty)
        {
        }
    }
}
