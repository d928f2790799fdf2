/*
 * Holds the result of reading an RTF document and the pictures found in it. RTFDocument collects
 * content objects in document order, with an HTML flag, a code page and link keys, all of which
 * the flow-document writer later walks. RTFImage converts picture sizes to pixels when they are
 * assigned and stores picture bytes as base64. It can also emit itself as a CDATA-wrapped img tag
 * with a data URI.
 */
# region namespace

using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;


#endregion namespace

namespace RallaRen
{
	class RTFDocument
	{
		/// <summary>
		/// When true, WriteFlowDocument treats Content as HTML fragments instead of flow
		/// paragraphs; it starts false.
		/// </summary>
		public bool IsHtml;
		public int CodePage;
		/// <summary>
		/// An untyped sequence that the writer dispatches on by each item's runtime type; items of
		/// a type it has no branch for are skipped without output.
		/// </summary>
		public ArrayList Content;

        private List<string> m_linkKeys;

        /// <summary>
        /// Returns the list itself rather than a copy, so callers add keys to it directly; the
        /// writer emits one hyperlink resource per entry in list order.
        /// </summary>
        public List<string> LinkKeys
        {
            get { return m_linkKeys; }
        }


        public RTFDocument ()
		{
			this.Content = new ArrayList();
			IsHtml = false;
			CodePage = 0;
            m_linkKeys = new List<string>(30);
		}

		public void AddObject (object obj)
		{
			this.Content.Add (obj);
		}

       
	}

    class RTFImage
    {
        /// <summary>
        /// Units per inch assumed for incoming sizes; together with INCH_TO_PX this turns them into
        /// pixels at 96 per inch.
        /// </summary>
        static readonly float INTERNAL_TO_INCH = 2540f;
        static readonly float INCH_TO_PX = 96f;

        private string m_data;
        private float m_width;
        private float m_height;
        private int m_scaleX;
        private int m_scaleY;
        private int m_length;
        private bool m_isBinaryImg;
        /// <summary>
        /// Crop amounts for the four sides, initialized to 0; nothing in this class reads them for
        /// sizing or output.
        /// </summary>
        public int piccropl;
        public int piccropr;
        public int piccropt;
        public int piccropb;

        private string m_link;

        public string Link
        {
            get { return m_link; }
            set { m_link = value; }
        }

        public RTFImage()
        {
            m_data = string.Empty;
            piccropl = 0;
            piccropr = 0;
            piccropt = 0;
            piccropb = 0;

            m_width = 0;
            m_height = 0;
            m_scaleX = 100;
            m_scaleY = 100;
            m_length = 0;
            m_isBinaryImg = false;
        }
        public bool IsBinaryImage
        {
            get { return m_isBinaryImg; }
            set { m_isBinaryImg = value; }
        }
        public int BinaryLength
        {
            get { return m_length; }
            set { m_length = value; }
        }
        public int ScaleX
        {
            get { return m_scaleX; }
            set { m_scaleX = value; }
        }
        public int ScaleY
        {
            get { return m_scaleY; }
            set { m_scaleY = value; }
        }
        /// <summary>
        /// The setter converts and scales at assignment time using the current ScaleX, so ScaleX
        /// must be set first; changing ScaleX later leaves Width as it was. Example: 2540 at scale
        /// 100 gives 2540 / 2540 * 96 = 96 px, and at scale 50 it gives 48.
        /// </summary>
        public float Width
        {
            get { return m_width; }
            set
            {
                m_width = (value / INTERNAL_TO_INCH * INCH_TO_PX) * m_scaleX / 100;
            }

        }
        /// <summary>
        /// Same conversion as Width, scaled by the ScaleY in effect when it is assigned.
        /// </summary>
        public float Height
        {
            get { return m_height; }
            set
            {
                m_height = (value / INTERNAL_TO_INCH * INCH_TO_PX) * m_scaleY / 100;
            }
        }

        public void SetImageData(byte[] Content)
        {
            // An empty array leaves any earlier data in place.
            if (Content.Length > 0)
            {
                m_data = Convert.ToBase64String(Content);
            }
        }

        public void SetImageData(string Content)
        {
            char bt;
            int t_len = 0;
            StringBuilder strBytes = new StringBuilder();
            List<byte> bytesBuffer = new List<byte>();
            if (!m_isBinaryImg)
            {
                bytesBuffer = new List<byte>(Content.Length);

                // Hex text is parsed two digits per byte. Whitespace ends a pending digit, so "A
                // B" gives 0x0A and 0x0B, while "4A4B" gives 0x4A and 0x4B. When IsBinaryImage is
                // true, nothing is parsed and the data is left as it was.
                for (int i = 0; i < Content.Length; i++)
                {
                    bt = Content[i];
                    // skip spaces
                    if (Char.IsWhiteSpace(bt))
                    {
                        t_len = 0;
                        if (!string.IsNullOrEmpty(strBytes.ToString()))
                        {
                            bytesBuffer.Add((byte)Convert.ToInt32(strBytes.ToString(), 16));
                            strBytes = new StringBuilder();
                        }
                        continue;
                    }
                    strBytes.Append(bt);
                    t_len++;
                    // Convert.ToInt32 with base 16 throws FormatException on a non-hex character.
                    // A single digit at the very end with no whitespace after it is not added.
                    if (t_len == 2)
                    {
                        bytesBuffer.Add((byte)Convert.ToInt32(strBytes.ToString(), 16));
                        strBytes = new StringBuilder();
                        t_len = 0;
                    }
                }
            }

            if (bytesBuffer.Count > 0)
            {
                m_data = Convert.ToBase64String(bytesBuffer.ToArray());
            }
        }

        /// <summary>
        /// The tag is written raw inside CDATA so the writer does not escape it; nothing is written
        /// when no data has been set.
        /// </summary>
        public void Write(System.Xml.XmlWriter writer)
        {
            if (!string.IsNullOrEmpty(m_data))
            {
                StringBuilder strValue = new StringBuilder();
                strValue.Append("<img ");
                strValue.Append("src=\"data:," + m_data + "\" ");
                strValue.Append(" height=\"" + this.Height + "\" ");
                strValue.Append(" width=\"" + this.Width + "\" />");
                StringBuilder strImage = new StringBuilder();
                strImage.Append("<![CDATA[");
                strImage.Append(strValue.ToString());
                strImage.Append("]]>");
                writer.WriteRaw(strImage.ToString());
            }
        }

        public string Data
        {
            get
            {
                return m_data;
            }
        }
    }
}
