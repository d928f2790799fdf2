/*
 * Holds one image as a Base64 string with a key from PptResources.HashString over that string, so
 * identical image bytes give identical keys, and writes both as the key and src attributes of an
 * image-resource element.
 */
using System;
using System.Xml;

namespace RallaRen
{
	internal class PictureResource
	{
		private string m_data = String.Empty;
		private string m_key = String.Empty;
		
		public PictureResource(String data)
		{			
			m_data = data;
			m_key = PptResources.HashString(m_data);
		}

		public PictureResource(byte[] data)
		{
			m_data = Convert.ToBase64String(data);
			m_key = PptResources.HashString(m_data);
		}		

		public void Write(XmlWriter xmlWriter)
		{
			xmlWriter.WriteStartElement("image-resource");
			xmlWriter.WriteAttributeString("key", m_key);
			xmlWriter.WriteAttributeString("src", m_data);
			xmlWriter.WriteEndElement();
		}

		public string Data
		{
			get
			{
				return m_data;
			}
		}

		public string Key
		{
			get
			{
				return m_key;
			}
		}
	}	
}
