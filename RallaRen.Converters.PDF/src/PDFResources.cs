/*
 * Wraps a PDF resource dictionary so that named entries can be fetched as dictionaries. Indirect
 * references are resolved through the owning document, both for the dictionary itself and for each
 * entry looked up.
 */
namespace RallaRen
{
    internal class PDFResources
    {
        private PDFDocument m_doc;
        private DictionaryObject m_resources;


        public PDFResources(PDFDocument _doc, PDFObject _resources)
        {
            m_doc = _doc;

            // A null argument, or one that is neither a dictionary nor an indirect reference,
            // leaves m_resources null, and GetResource then returns null for every name.
            if (_resources == null)
            {
                m_resources = null;
            }
            else if (_resources is DictionaryObject)
            {
                m_resources = _resources as DictionaryObject;
            }
            else if (_resources.ObjType == PDFObject.ObjectType.IndirectReference)
            {
                m_resources = m_doc.GetPdfObject(_resources) as DictionaryObject;
            }
        }

        public DictionaryObject GetResource(string name)
        {
            if (m_resources == null)
                return null;

            PDFObject resource = m_resources.GetValue(name);
            if (resource != null && resource.ObjType == PDFObject.ObjectType.IndirectReference)
                resource = m_doc.GetPdfObject(resource);

            return resource as DictionaryObject;
        }
    }

}
