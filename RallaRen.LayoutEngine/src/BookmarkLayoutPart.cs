/*
 * Writes a bookmark marker into the layout XML and, when it can, turns an internal hyperlink to
 * that bookmark into a page jump. WriteXml first writes the bookmark element with all its
 * properties. It then looks for a hyperlink resource whose val equals the bookmark's name and
 * whose target is "internal". When one exists, that resource's val is replaced with a value that
 * carries the page on which this part was laid out.
 */
using System.Text;
using System.Drawing;
using System.Xml;

namespace RallaRen.LayoutEngine
{
    internal class BookmarkLayoutPart : InlineLayoutPart
    {
        /// <summary>
        /// Width 0.001 and height 0 give the marker almost no footprint in the line.
        /// </summary>
        public BookmarkLayoutPart(Bookmark generatingObject, LayoutPartContainer container)
            : base(new InlineMetrics(), new SizeF(0.001F, 0.0F), container)
        {
            GeneratingObject = generatingObject;
        }

        public override void WriteXml(XmlWriter pen, Resources res)
        {
            var craBookmark = (Bookmark) GeneratingObject;

            pen.WriteStartElement("bookmark");
            craBookmark.Properties.WriteAllProperties(pen);
            pen.WriteEndElement();

            //Update external hyperlink targets.
            var hResourceIdx = res.Children.FindIndex(p => p.GetType() == typeof (HyperlinkResource) &&
                                                           p.Properties.GetProperty("val") ==
                                                           craBookmark.Properties.GetProperty("name"));
            // FindIndex returns -1 when nothing matches, and only the first match is checked. Once
            // rewritten, the val no longer equals the bookmark name, so a later write of the same
            // bookmark finds nothing to update.
            if (hResourceIdx > -1 && res.Children[hResourceIdx].Properties.GetProperty("target") == "internal")
            {
                var newValue = GetNewReferenceValueForBookmark(res, hResourceIdx);

                //Replace the value of the hyperlink targeted to the current bookmark. 
                UpdateResources(res, hResourceIdx, newValue);
            }
        }

        private static void UpdateResources(Resources res, int hResourceIdx, string newValue)
        {
           res.Children[hResourceIdx].Properties.ModifyPropertyValue("val", newValue);
        }

        /// <summary>
        /// Builds "gotopage=&lt;page&gt;;bookmark=&lt;old val&gt;". For example, page 3 and val
        /// "intro" give "gotopage=3;bookmark=intro". The old val is read here, before
        /// UpdateResources overwrites it.
        /// </summary>
        private string GetNewReferenceValueForBookmark(Resources res, int hResourceIdx)
        {
            var nvp = new StringBuilder();

            nvp.Append("gotopage=");
            nvp.Append(CurrentPageNumber);

            nvp.Append(";");

            nvp.Append("bookmark=");
            nvp.Append(res.Children[hResourceIdx].Properties.GetProperty("val"));

            return nvp.ToString();
        }
    }
}
