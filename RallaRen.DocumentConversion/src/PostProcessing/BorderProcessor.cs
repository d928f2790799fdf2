/*
 * Merges the borders of adjacent paragraphs while page XML is streamed through a post-processing
 * handler. For each para element flagged with border-collapse-behavior, it builds an identity from
 * all of its border-* attributes. A match with the previous flagged paragraph drops the top border
 * attributes, and a match with a flagged next sibling drops the bottom ones. The flag itself is
 * removed from every flagged paragraph. m_LastBorderId carries the identity from one paragraph to
 * the next, so one instance must see a page's nodes in order.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Xml;

namespace RallaRen.DocumentConversion.PostProcessing
{
	class BorderProcessor : PostProcesingHandler
	{
		private string m_LastBorderId = "";
		const string BorderCollapseBehaviorAttributeName = "border-collapse-behavior";

		protected override XmlNodeProcessingResult OnRead(XmlNodeData xmlNode, XmlWriter xmlWriter)
		{
			XmlNodeProcessingResult result = new XmlNodeProcessingResult();

            result.SkipNode = false;
            if (xmlNode.NodeType == XmlNodeType.Element
                && xmlNode.LocalName == "para"
                && Convert.ToBoolean(xmlNode.GetAttribute(BorderCollapseBehaviorAttributeName)))
			{
                // Access border attributes from attribute dictionary instead from Xml Reader to avoid EmptyTag Exceptions (i.e., "XmlException: There is an error in XML document (2, 5096)" InnerException: "System.InvalidOperationException: ReadContentAsBase64 method is not supported on node type Element.")
                var currentBorderId = GetBorderIdentity(xmlNode.Attributes);
                // Example: two consecutive flagged paragraphs both carrying border-top-width=1 and
                // border-bottom-width=1 share one identity. The first loses its border-bottom-*
                // attributes and the second its border-top-* attributes, leaving a single line
                // between them.
                if (currentBorderId == m_LastBorderId)
				{
                    result.SkipAttributes.AddRange(xmlNode.Attributes.Keys.Where(x => x.StartsWith("border-top-")));
                }

				// Looks ahead at the next sibling element without consuming it from the stream.
				XmlNodeData currentNode = PeekNextSiblingElement();
				bool nextHasBehaviorAttribute = currentNode != null && Convert.ToBoolean(currentNode.GetAttribute(BorderCollapseBehaviorAttributeName));
				if (currentNode != null && nextHasBehaviorAttribute && currentBorderId == GetBorderIdentity(currentNode.Attributes))
				{
                    result.SkipAttributes.AddRange(xmlNode.Attributes.Keys.Where(x => x.StartsWith("border-bottom-")));
				}

				// The identity is carried over only when the next sibling is flagged; otherwise it
				// is reset, so a paragraph that follows an unflagged one keeps its top border.
				m_LastBorderId = nextHasBehaviorAttribute ? currentBorderId : "";

                result.SkipAttributes.Add(BorderCollapseBehaviorAttributeName);
			}

			return result;
		}

        public string GetBorderIdentity(Dictionary<string, string> attributes)
		{
            // The border-* attributes are sorted by name and joined as name=value with ';', for
            // example 'border-bottom-width=1;border-top-width=1', so attribute order in the XML
            // does not affect the comparison.
            return string.Join(";", attributes
                .Where(x => x.Key.StartsWith("border-"))
                .OrderBy(x => x.Key)
                .Select(x => x.Key + "=" + x.Value).ToArray());
		}
	}
}
