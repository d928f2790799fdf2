/*
 * A solid fill colour with an on/off switch, written as a fill element that holds one colour
 * element.
 */
using System.Drawing;
using System.Xml;

namespace RallaRen.VML
{
    internal class VMLBrush
    {
        public bool Exists;

        public Color FillColor;
        /// <summary>
        /// Defaults to a visible white fill.
        /// </summary>
        public VMLBrush()
        {
            Exists = true;
            FillColor = Color.White;
        }
        public void SetVisible()
        {
            Exists = true;
        }
        public void SetInvisible()
        {
            Exists = false;
        }
        /// <summary>
        /// Reads the colour through DrawingUtil.ParseColor; visibility is left unchanged.
        /// </summary>
        public void ExtractColor(string color)
        {
            FillColor = DrawingUtil.ParseColor(color);

        }
        /// <summary>
        /// Writes nothing while hidden. Otherwise each ARGB channel is written as a decimal byte,
        /// e.g. white gives a, r, g and b all 255.
        /// </summary>
        public void Write(XmlWriter pen)
        {
            if (!Exists)
            {
                return;
            }


            pen.WriteStartElement("fill");
            pen.WriteStartElement("color");
            pen.WriteAttributeString("a", FillColor.A.ToString());
            pen.WriteAttributeString("r", FillColor.R.ToString());
            pen.WriteAttributeString("g", FillColor.G.ToString());
            pen.WriteAttributeString("b", FillColor.B.ToString());
            pen.WriteEndElement();
            pen.WriteEndElement();
        }
    }
}
