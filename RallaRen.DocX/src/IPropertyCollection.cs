using System.Xml;

namespace RallaRen
{
    /// <summary>
    /// Interface to represent a property collection that can write its attributes.
    /// </summary>
    interface IPropertyCollection
    {
        /// <summary>
        /// Writes the layout engine specific layout attributes.
        /// </summary>
        /// <param name="pen">Xml writer to write the attribute.</param>
        void WriteAttributes(XmlWriter pen);
    }
}
