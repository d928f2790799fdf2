/*
 * Holds the element and attribute names of the snippet XML and maps a tree node to the node type
 * that selects its wrapper. The wrappers use these names both for the elements they open and for
 * the attributes they write, so renaming a value here changes the produced XML everywhere.
 * GetUIElementObjectType is called once per wrapper, when it is built and again in AddChildren
 * when choosing the subclass.
 */
namespace RallaRen.Silverlight
{
    /// <summary>
    /// Constants for xml tag and attributes names used in the snippet language and a method to get the type of a fixed description tree node given the underlying UIElement.
    /// </summary>
    internal static class SnippetConstants
    {

        /// <summary>
        /// Gets the type of a fixed node element give the underlying object.
        /// </summary>
        /// <param name="element">The underlying object in the fixed description tree.</param>
        /// <returns>The node type.</returns>
        public static UIElementObjectType GetUIElementObjectType(UIElementObject element)
        {
            // The checks run in order and the first match wins, so if one of these types derives
            // from another, the earlier check decides. Anything that matches none of them gets
            // None, and AddChildren then wraps it in a plain UIElementObjWrapper that only copies
            // its source XML.
            if (element is RallaRen.Silverlight.Paragraph)
                return UIElementObjectType.Paragraph;

            if (element is CanvasObject)
                return UIElementObjectType.Canvas;

            if (element is RallaRen.Silverlight.Text)
                return UIElementObjectType.Text;

            if (element is RallaRen.Silverlight.Table)
                return UIElementObjectType.Table;

            if (element is PageObject)
                return UIElementObjectType.Page;

            if (element is DrawingObject)
                return UIElementObjectType.Drawing;

            return UIElementObjectType.None;
        }

        /// <summary>
        /// Element names; "para", "canvas", "size" and the table names are the tags opened by the
        /// paragraph, canvas and table wrappers.
        /// </summary>
        public static readonly string Snippet = "snippet";
        public static readonly string Page = "page";
        public static readonly string Canvas = "canvas";
        public static readonly string Paragraph = "para";
        public static readonly string Drawing = "drawing";
        public static readonly string Table = "table";
        public static readonly string TableBody = "table-body";
        public static readonly string TableColumn = "table-column";
        public static readonly string TableRow = "table-row";
        public static readonly string TableCell = "table-cell";
        public static readonly string Text = "text";
        public static readonly string Size = "size";
        public static readonly string Height = "height";
        public static readonly string Width = "width";
        public static readonly string X = "x";
        public static readonly string Y = "y";

        /// <summary>
        /// Per-side border attributes; TableWrapper writes a width only when it is nonzero and a
        /// colour only when a brush is set.
        /// </summary>
        public static readonly string BorderLeftWidth = "border-left-width";
        public static readonly string BorderLeftColor = "border-left-color";
        public static readonly string BorderTopWidth = "border-top-width";
        public static readonly string BorderTopColor = "border-top-color";
        public static readonly string BorderRightWidth = "border-right-width";
        public static readonly string BorderRightColor = "border-right-color";
        public static readonly string BorderBottomWidth = "border-bottom-width";
        public static readonly string BorderBottomColor = "border-bottom-color";
        public static readonly string Columnspan = "columnspan";
        public static readonly string Rowspan = "rowspan";
        public static readonly string Fill = "fill";
        public static readonly string Stroke = "stroke";

        /// <summary>
        /// Layout attributes; TableWrapper writes align and the lowered wrap value on every table
        /// cell.
        /// </summary>
        public static readonly string MarginLeft = "margin-left";
        public static readonly string MarginTop = "margin-top";
        public static readonly string MarginRight = "margin-right";
        public static readonly string MarginBottom = "margin-bottom";
        public static readonly string Align = "align";
        public static readonly string Wrap = "wrap";
        public static readonly string Position = "pos";
        /// <summary>
        /// Page attributes written by PageWrapper together with its fixed size and margin values.
        /// </summary>
        public static readonly string PageWidth = "page-width";
        public static readonly string PageHeight = "page-height";
        public static readonly string PageMargin = "page-margin";
        public static readonly string UseMinHeight = "use-min-height";
        /// <summary>
        /// Namespace URI placed on the page element, so every element of the snippet sits in it.
        /// </summary>
        public static readonly string Namespace = "http://schemas.docvendor.example/Longitude/Unstructured/FixedDocument/v1.0";

        public static readonly string None = "";
    }

}
