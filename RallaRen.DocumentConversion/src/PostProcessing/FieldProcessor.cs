/*
 * Replaces the text of field placeholders in page XML with known values. A text element with a
 * non-empty field attribute records the field name. If the very next node read is a text node, the
 * handler writes the value from FieldValues, or '?' for an unknown name, and skips the original
 * text. Any other node clears the pending name.
 */
using System.Collections.Generic;
using System.Xml;
using System;

namespace RallaRen.DocumentConversion.PostProcessing
{
	class FieldProcessor : PostProcesingHandler
	{
		private string m_CurrentFieldName = null;
		/// <summary>
		/// The caller fills this before processing; ConversionEngine sets PAGE and NUMPAGES for
		/// each page.
		/// </summary>
		public Dictionary<string, string> FieldValues { get; private set; }

		/// <summary>
		/// Constructor
		/// </summary>
		public FieldProcessor()
		{
			FieldValues = new Dictionary<string, string>();
		}

		/// <summary>
		/// Handler for Read Event
		/// </summary>
		/// <param name="xmlNode"></param>
		/// <param name="xmlWriter"></param>
		protected override XmlNodeProcessingResult OnRead(XmlNodeData xmlNode, XmlWriter xmlWriter)
		{
			XmlNodeProcessingResult result = new XmlNodeProcessingResult();

			if (xmlNode.NodeType == XmlNodeType.Element && xmlNode.LocalName == "text" && !String.IsNullOrEmpty(xmlNode.GetAttribute("field")))
			{
				m_CurrentFieldName = xmlNode.GetAttribute("field");
				result.SkipNode = false;
			}

				// Case handling for the value of the text element
			else
			{
				if (xmlNode.NodeType == XmlNodeType.Text && m_CurrentFieldName != null)
				{
                    // Example: with FieldValues['PAGE'] = '3', the element text field="PAGE" with
                    // content 1 is written with 3; a field named TITLE that has no entry becomes
                    // '?'.
                    xmlWriter.WriteValue(FieldValues.ContainsKey(m_CurrentFieldName) ? FieldValues[m_CurrentFieldName] : "?");
					m_CurrentFieldName = null;
					result.SkipNode = true;
				}
				else // straight pass through
				{
					// Any other node, including whitespace or a nested element between the element
					// and its text, clears the pending field, so no later text is replaced.
					result.SkipNode = false;
					m_CurrentFieldName = null;
				}
			}

			return result;
		}
	}
}
