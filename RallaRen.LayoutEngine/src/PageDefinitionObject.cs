/*
 * Stores an element's attributes as Properties; processing hands them to the builder as the
 * pending page definition.
 */
using System.Collections.Generic;

namespace RallaRen.LayoutEngine
{
	class PageDefinitionObject : XmlObject
	{
		public PageDefinitionObject(Dictionary<string, string> elementAttributes)
		{
			m_properties = new Properties(elementAttributes);
		}

		public override void Process(XmlObjectIterator iter, FixedDocumentBuilder builder)
		{
			builder.UpdatePendingPageDefinition(this.Properties);
		}
	}
}
