/*
 * Writes a positioned group of child elements as two nested div tags: the outer div gets position,
 * size, rotation, flip and overflow from the attribute dictionary, and the inner div can shift the
 * children for vertical alignment. Children are added to the Elements list beforehand. Write
 * computes both styles from the attributes and from the children's heights and margins, then
 * writes every child in list order between the opening and closing tags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    public class Container : HtmlElement
    {
        private readonly List<HtmlElement> m_elements = new List<HtmlElement>();

        public List<HtmlElement> Elements
        {
            get
            {
                return m_elements;
            }
        }

        private readonly bool m_preventClipping;

        public Container(Dictionary<string, string> attributes, HtmlElement parent, InputFormat inputFormat)
            : base(attributes, parent)
        {
            // Flip flags are copied from the parent, replacing rather than combining them.
            if (parent != null)
            {
                m_flipX = parent.FlipX;
                m_flipY = parent.FlipY;
            }

            // Clipping is turned off by a preventClipping value of exactly "true", and always for
            // EML and MHT input.
            if ((CheckAttributeKey("preventClipping") && GetAttributeValue("preventClipping") == "true") || inputFormat == InputFormat.EML || inputFormat == InputFormat.MHT)
            {
                m_preventClipping = true;
            }
        }

        private string GetStyle()
        {
            var style = new StringBuilder();
            if (CheckAttributeKey("x"))
                style.AppendFormat("left: {0}px;", GetAttributeValue("x"));
            if (CheckAttributeKey("y"))
                style.AppendFormat("top: {0}px;", GetAttributeValue("y"));
            style.Append(DimensionsToString());

            // Handle rotation.
            if (CheckAttributeKey("rot") && GetAttributeValue("rot") != "0")
            {
                double cx = 0;
                double cy = 0;
                // Parsed with the invariant culture; a non-numeric value throws here.
                double angle = Double.Parse(GetAttributeValue("rot"), CultureInfo.InvariantCulture);
                style.Append(XmlWriterHelper.RotateToString(angle));
                if (CheckAttributeKey("center-x"))
                    cx = HtmlUtils.ParseDouble(GetAttributeValue("center-x"));
                if (CheckAttributeKey("center-y"))
                    cy = HtmlUtils.ParseDouble(GetAttributeValue("center-y"));
                // An explicit origin is used only when both center values are non-zero; otherwise
                // it is pinned to 0,0, except that a 180 degree turn writes no origin.
                if (cx != 0 && cy != 0)
                    style.Append(XmlWriterHelper.TransformOriginToString(cx, cy));
                else if (angle != 180)
                    style.Append(XmlWriterHelper.TransformOriginToString(0, 0));
            }

            // Handling flip
            int flipV = 1;
            if (CheckAttributeKey("flip-v") && GetAttributeValue("flip-v") == "true") 
                flipV = -1;
            int flipH = 1;
            if (CheckAttributeKey("flip-h") && GetAttributeValue("flip-h") == "true")
                flipH = -1;
            // flip-h alone, for example, gives factors of -1 horizontally and 1 vertically.
            if (flipV == -1 || flipH == -1)
                style.Append(XmlWriterHelper.ScaleToString(flipH, flipV));

            WriteOverflow(style);

            return style.ToString();
        }

        private void WriteOverflow( StringBuilder style )
        {
            // Clipping needs both an explicit width and height and no prevention.
            if ( CheckAttributeKey( "width" ) && CheckAttributeKey( "height" ) && !m_preventClipping )
                style.Append( "overflow:hidden;" );
            else
                style.Append( "overflow:visible;" );
        }

        /// <summary>
        /// The position:static for more than one column comes after the alignment step, so it
        /// overrides that step's position:absolute and the top offset has no effect. A non-integer
        /// numCol throws.
        /// </summary>
        private string GetInsideStyle()
        {
            StringBuilder style = new StringBuilder();

            AddVerticalAlignment( style );

            if ( CheckAttributeKey( "numCol" ) && Convert.ToInt32( GetAttributeValue( "numCol" ) ) > 1 )
                style.Append( "position:static;" );

            return style.ToString();
        }

        /// <summary>
        /// Places the children at the top, middle or bottom by taking 0, 0.5 or 1 of the free
        /// height as a top offset; top writes nothing and unknown values only log a warning.
        /// </summary>
        private void AddVerticalAlignment( StringBuilder style )
        {
            if ( !CheckAttributeKey( "align" ) )
                return;

            string vAlign = GetAttributeValue( "align" );
            
            double top;

            switch ( vAlign )
            {
                case "top":
                    return;

                case "center":
                    top = 0.5;
                    break;

                case "bottom":
                    top = 1.0;
                    break;

                default:
                    RallaRen.Logger.Warn( "Unsupported vertical alignment option: "
                        + "'" + vAlign + "'." );
                    return;
            }

            // Without a parseable height no offset is written.
            if ( !CheckAttributeKey( "height" ) )
                return;

            double containerHeight;
            if ( !double.TryParse( GetAttributeValue( "height" ), out containerHeight ) )
                return;

            double elementsHeight = 0.0;
            double paragraphOffset = 0.0;
            // Adds the child heights plus the margins between children: every top margin except
            // the first child's and every bottom margin except the last child's; unparseable
            // margins count as 0.
            for ( int i = 0; i != m_elements.Count; ++i )
            {
                var e = m_elements[i];

                elementsHeight += e.Height;

                // First paragraph has no top margin.
                if ( i > 0 )
                {
                    double topMargin = 0.0;
                    if ( e.CheckAttributeKey( "margin-top" ) )
                        double.TryParse( e.GetAttributeValue( "margin-top" ), out topMargin );
                    elementsHeight += topMargin;
                }
                else
                {
                    double firstTopMargin = 0.0;
                    if ( e.CheckAttributeKey( "margin-top" ) )
                        double.TryParse( e.GetAttributeValue( "margin-top" ), out firstTopMargin ); 

                    // The first child's top margin is subtracted from the offset instead, moving
                    // the block up by that amount.
                    paragraphOffset = -firstTopMargin;
                }

                // Last paragraph has no bottom margin.
                if ( i != m_elements.Count - 1 )
                {
                    double bottomMargin = 0.0;
                    if ( e.CheckAttributeKey( "margin-bottom" ) )
                        double.TryParse( e.GetAttributeValue( "margin-bottom" ), out bottomMargin );
                    elementsHeight += bottomMargin;
                }
            }

            double extraSpace = containerHeight - elementsHeight;

            style.AppendFormat( "position:absolute;" );
            // Example: height 200 and two children of height 50, the first with margin-top 8 and
            // margin-bottom 5, the second with margin-top 10. The sum is 115 and the free space
            // 85, so center gives 85*0.5-8 = 34.5px.
            style.AppendFormat( "{0}:{1}px;", "top", extraSpace * top + paragraphOffset );
        }

        public override void Write(XmlWriter xmlWriter, HtmlRenderingContext hctx)
        {
            var container = XmlWriterHelper.MakeDiv("containerPG", GetStyle());
            var containerRelative = XmlWriterHelper.MakeDiv("containerrelativePG", GetInsideStyle());

            container.StartTag(xmlWriter);
            containerRelative.StartTag(xmlWriter);

            foreach (var e in Elements)
            {
                // A failing child is reported and skipped, so its siblings are still written and
                // both divs still close.
                try
                {
                    e.Write(xmlWriter, hctx);
                }
                catch (Exception ex)
                {
                    ErrorHandler.ReportError(new UnexpectedErrorException("Html output engine (Container)", ex));
                }
            }

            containerRelative.EndTag(xmlWriter);
            container.EndTag(xmlWriter);
        }
    }
}
