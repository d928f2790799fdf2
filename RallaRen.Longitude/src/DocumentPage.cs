/*
 * Holds one page's plain text and binary image. Clone copies the byte array, so the clone's image
 * bytes can change independently, while the immutable string is shared.
 */
using System;

namespace RallaRen.Longitude
{
	public class DocumentPage : ICloneable
	{
		protected string m_PlainText;
		protected byte[] m_Binary;

		public DocumentPage(string pageText, byte[] binaryImage) 
		{
			m_PlainText = pageText;
			m_Binary = binaryImage;
		}

		public string PlainText 
		{
			get { return m_PlainText; }
		}

		public byte[] Binary
		{
			get { return m_Binary; }
		}

		public object Clone() 
		{
			return new DocumentPage(m_PlainText, (byte[])m_Binary.Clone());
		}
	}
}
