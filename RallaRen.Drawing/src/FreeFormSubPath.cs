using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace RallaRen
{
    /// <summary>
    /// Holds the ordered segments of one free-form sub-path and writes them as a "sub-path" element
    /// with closed and filled flags. Callers set the flags and the scale through write-only
    /// properties, add elements in drawing order, and then call Draw. Draw pushes the scale into
    /// each element just before that element writes itself.
    /// </summary>
    internal class FreeFormSubPath
    {
        private List<FreeFormElement> m_elementList;

        private bool m_isClosed;

        private bool m_isScaled = false;

        /// <summary>
        /// A scale of zero on both axes means the scale was never set; Draw then replaces it with
        /// 1.
        /// </summary>
        private float m_scaleX = 0.0f;

        private float m_scaleY = 0.0f;

        private bool m_isFilled = false;
        /// <summary>
        /// When true, an open sub-path is written as not filled, whatever IsFilled says.
        /// </summary>
        private bool m_defaultFill = false;
        public bool DefaultFill
        {
            set
            {
                this.m_defaultFill = value;
            }
        }
        public bool IsFilled 
        { 
            set
            {
                this.m_isFilled = value;
            }
        }

        public bool ClosedPath 
        { 
            set
            { 
                this.m_isClosed = value; 
            }
        }

        public bool IsScaled 
        {
            set 
            {
                this.m_isScaled = value;
            }
        }

        public float ScaleX 
        {
            set
            {
                this.m_scaleX = value;
            }
        }

        public float ScaleY 
        {
            set
            {
                this.m_scaleY = value;
            }
        }

        public FreeFormSubPath()
        {
            this.m_elementList = new List<FreeFormElement>();
        }

        public void AddElement(FreeFormElement nextElement)
        {
            this.m_elementList.Add(nextElement);
        }

        /// <summary>
        /// Compares the end points of the first and last segments exactly. The method can only set
        /// the closed flag, never clear it, and an empty list leaves the flag unchanged.
        /// </summary>
        public void TestAndSetClosed()
        {
            if (m_elementList.Count != 0) {
                if (m_elementList.First().EndPoint == m_elementList.Last().EndPoint)
                {
                    m_isClosed = true;
                }
            }
        }

        public void Draw(XmlWriter pen)
        {
            pen.WriteStartElement("sub-path");
            pen.WriteAttributeString("is-closed", this.m_isClosed.ToString());
            // Example: with DefaultFill true, IsFilled true and the path open, "is-filled" is
            // written as "false". With DefaultFill false, IsFilled is written as set.
            if (m_defaultFill == true)
            {
                if (m_isClosed == true)
                {
                    pen.WriteAttributeString("is-filled", m_isFilled.ToString());
                }
                else
                {
                    pen.WriteAttributeString("is-filled", "false");
                }
            }
            else
            {
                pen.WriteAttributeString("is-filled", m_isFilled.ToString());
            }

            // The reset happens only when both values are zero, so (0, 2) is kept. The reset also
            // overwrites the fields, so any later Draw uses (1, 1).
            if (m_scaleX == 0.0f && m_scaleY == 0.0f)
            {
                m_scaleX = 1.0f;
                m_scaleY = 1.0f;
            }

            foreach (var elem in this.m_elementList)
            {
                // Each element scales its own coordinates, so the scale must be set before it
                // draws.
                elem.SetScale(this.m_scaleX, this.m_scaleY);
                elem.Draw(pen);
            }
            pen.WriteEndElement();
        }
    }
}
