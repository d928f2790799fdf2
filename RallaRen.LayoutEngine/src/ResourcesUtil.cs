/*
 * Writes resource elements to an XmlWriter from packed key strings, keeping the whole key as the
 * key attribute. A hyperlink key becomes a hyperlink-resource element with val and target
 * attributes. A font key becomes a font-resource element with family, scale, weight and style
 * attributes. DEFAULT_FONT_RESOURCES holds ready-made font-resource markup with keys in the same
 * '%'-separated form.
 */
using System;
using System.Xml;

namespace RallaRen.LayoutEngine
{
    public static class ResourcesUtil
    {
        /// <summary>
        /// Example: "a|b|c" writes key "a|b|c", val "a" and target "b"; parts after the second are
        /// dropped, and a string without '|' writes nothing.
        /// </summary>
        public static void WriteHyperlinkFromString( String hyperlink, XmlWriter xmlWriter )
        {
            String[] items = hyperlink.Split( '|' );
            if ( items.Length < 2 )
            {
                //we expect a val|target

                return;
            }

            xmlWriter.WriteStartElement( "hyperlink-resource" );
                xmlWriter.WriteAttributeString( "key", hyperlink );
                xmlWriter.WriteAttributeString( "val", items[0] );
                xmlWriter.WriteAttributeString( "target", items[1] );
            xmlWriter.WriteEndElement();
        }


        
        /// <summary>
        /// Key fields are separated by '%' as family, scaleX, scaleY, weight, style and an optional
        /// original name. Example: "F%1%1%B%I" gives family F, scaleX 1, bold and italic. Any
        /// weight other than B is written as auto, and so is any style other than I.
        /// </summary>
        public static void WriteFontReasourceFromKey( String key, XmlWriter xmlWriter )
        {
            String[] items = key.Split( '%' );
            if ( items.Length < 2 )
            {
                //we expect something like familyname%scaleX%scaleY%weight%style
                return;
            }

            xmlWriter.WriteStartElement( "font-resource" );
                xmlWriter.WriteAttributeString( "key", key );
                xmlWriter.WriteAttributeString( "font-family", items[0] );
                xmlWriter.WriteAttributeString( "scaleX", items[1] );

                if ( items[3] == "B" )
                    xmlWriter.WriteAttributeString( "font-weight", "bold" );
                else
                    xmlWriter.WriteAttributeString( "font-weight", "auto" ); 

                if ( items[4] == "I" )
                    xmlWriter.WriteAttributeString( "font-style", "italic" );
                else
                    xmlWriter.WriteAttributeString( "font-style", "auto" ); 

                if ( items.Length > 5 )
                    xmlWriter.WriteAttributeString( "original-name", items[5] );
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// A fragment with no root element, covering the four weight and style combinations for
        /// each of two families.
        /// </summary>
        public static string DEFAULT_FONT_RESOURCES = 
            "<font-resource key=\"Arial Unicode MS%1%1%A%A\" font-family=\"Arial Unicode MS\" font-weight=\"normal\" font-style=\"normal\"/>" +
            "<font-resource key=\"Arial Unicode MS%1%1%B%A\" font-family=\"Arial Unicode MS\" font-weight=\"bold\" font-style=\"normal\"/>" +
            "<font-resource key=\"Arial Unicode MS%1%1%A%I\" font-family=\"Arial Unicode MS\" font-weight=\"normal\" font-style=\"italic\"/>" +
            "<font-resource key=\"Arial Unicode MS%1%1%B%I\" font-family=\"Arial Unicode MS\" font-weight=\"bold\" font-style=\"italic\"/>" +
            "<font-resource key=\"Arial%1%1%A%A\" font-family=\"Arial\" font-weight=\"normal\" font-style=\"normal\"/>" +
            "<font-resource key=\"Arial%1%1%B%A\" font-family=\"Arial\" font-weight=\"bold\" font-style=\"normal\"/>" +
            "<font-resource key=\"Arial%1%1%A%I\" font-family=\"Arial\" font-weight=\"normal\" font-style=\"italic\"/>" +
            "<font-resource key=\"Arial%1%1%B%I\" font-family=\"Arial\" font-weight=\"bold\" font-style=\"italic\"/>";
    }
}
