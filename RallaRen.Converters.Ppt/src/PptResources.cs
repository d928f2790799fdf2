/*
 * Collects the font and picture resources of a converted presentation, dropping any whose Key
 * matches one already stored, and writes them as one resources element, fonts first, then
 * pictures. Pictures are stored by a long offset, which GetPictureResources uses to find them
 * again, and HashString makes the content keys that the resource classes compare.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Security.Cryptography;

namespace RallaRen
{
	internal class PptResources
	{
		#region Members

		private List<FontResource> m_fontResources = new List<FontResource>(4);
		private Dictionary<long, PictureResource> m_pictureResources = new Dictionary<long, PictureResource>(10);
		
		#endregion
		
		#region Constructors

		public PptResources()
		{
		}

		#endregion // Constructors
		
		#region Methods

		public void AddFontResource(FontResource fontResource)
		{
			foreach (FontResource res in m_fontResources)
			{
				if (res.Key.Equals(fontResource.Key))
				{
					return;
				}
			}

			m_fontResources.Add(fontResource);
		}

		/// <summary>
		/// A picture whose Key is already stored is ignored even under a new offset, so a later
		/// lookup by that offset returns null; a new Key under an offset already in use makes
		/// Dictionary.Add throw.
		/// </summary>
		public void AddPictureResource(long offset, PictureResource pictureResource)
		{
			foreach (PictureResource res in m_pictureResources.Values)
			{
				if (res.Key.Equals(pictureResource.Key))
				{
					return;
				}
			}
			
			m_pictureResources.Add(offset, pictureResource);
		}

		public void AddPictureResource(PictureResource pictureResource)
		{
			// With no pictures the next offset is 0; otherwise it is one past the largest, e.g.
			// stored offsets 3 and 7 give 8.
			long maxOffset = m_pictureResources.Count > 0 ? m_pictureResources.Keys.Max() : -1;
			
			foreach (PictureResource res in m_pictureResources.Values)
			{
				if (res.Key == pictureResource.Key)
				{
					return;
				}
			}
			
			m_pictureResources.Add(maxOffset + 1, pictureResource);
		}

		public PictureResource GetPictureResources(Int64 offset)
		{
			if (m_pictureResources.ContainsKey(offset))
			{
				return m_pictureResources[offset];
			}
			else
			{
				return null; 
			}
		}

		public void Write(XmlWriter xmlWriter)
		{
			xmlWriter.WriteStartElement("resources");

			foreach(FontResource res in m_fontResources)
			{
				res.Write(xmlWriter);
			}

			foreach(PictureResource res in m_pictureResources.Values)
			{
				res.Write(xmlWriter);
			}

			xmlWriter.WriteEndElement();
		}

		public static String HashString(String source)
		{
			/*	Packaging based resources need to be identified by keys based
			 *	on the actual contents of the resources. A simple hash suffices for this.
			 */
			SHA1CryptoServiceProvider hashProvider = new SHA1CryptoServiceProvider();
			Byte[] srcBytes = ASCIIEncoding.UTF8.GetBytes(source);
			// A SHA-1 digest is 20 bytes, so the Base64 key is always 28 characters long.
			String hashedString = Convert.ToBase64String(hashProvider.ComputeHash(srcBytes));
			
			return hashedString;
		}

		#endregion		// Methods
	}
}
