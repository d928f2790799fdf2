using System.Globalization;

namespace RallaRen.Library.PreviewStorageDAL.Business
{
    /// <summary>
    /// Kind of a stored resource; the values are those of the conversion output's resource types.
    /// </summary>
    public enum ResourceType
    {
        Image = 1,
        FontData,
        FontReference,
        Chart,
        Hyperlink
    }

    /// <summary>
    /// A page resource (image, font...) keyed by its number within the document.
    /// </summary>
    public class Resource
    {
        public Resource()
        {
        }

        /// <summary>
        /// Takes the conversion output's resource id, which is the resource number as text.
        /// </summary>
        public Resource(string id, byte[] data)
        {
            Key = int.Parse(id, CultureInfo.InvariantCulture);
            Data = data;
        }

        public int Key { get; set; }
        public int DocumentId { get; set; }
        public ResourceType Type { get; set; }
        public byte[] Data { get; set; }
    }
}
