/*
 * Holds one parsed part's kind, name, text, category flags and computed properties. It maps tag
 * names to combined category flags, and it decides from those flags whether an open tag must close
 * implicitly when the next part arrives, which is what drives the closing loop in
 * HtmlPartIterator.Update.
 */
using System;

namespace RallaRen
{
    internal class HtmlTagInfo
    {
        /// <summary>
        /// Start, End, Empty or Text; MustAutoClose closes at once any tag on the stack that is not
        /// Start.
        /// </summary>
        public HtmlTagType TagType;

        /// <summary>
        /// Category flags, which MustAutoClose reads for both the open tag and the next one.
        /// </summary>
        public ElementType ElementType = ElementType.None;
        public string Name = null;
        public string Text = null;
        public HtmlProperties Properties = null;

        /// <summary>
        /// Names not listed become Container, while meta, title and link get None. td yields Break,
        /// TablePart, Cell and Container, which is 256 + 8 + 128 + 2 = 394.
        /// </summary>
        public static ElementType GetElementType(HtmlTagInfo info) {
            ElementType elementType = ElementType.None;

            switch (info.Name) {
                case "p":
                    elementType |= ElementType.Break;
                    elementType |= ElementType.Paragraph;
                    break;
                case "table":
                    elementType |= ElementType.Break;
                    elementType |= ElementType.Table;
                    elementType |= ElementType.TablePart;
                    break;
                case "tbody":
                case "thead":
                    elementType |= ElementType.Break;
                    elementType |= ElementType.TablePart;
                    elementType |= ElementType.Body;
                    break;
                case "tr":
                    elementType |= ElementType.Break;
                    elementType |= ElementType.TablePart;
                    elementType |= ElementType.Row;
                    break;
                case "td":
                case "th":
                    elementType |= ElementType.Break;
                    elementType |= ElementType.TablePart;
                    elementType |= ElementType.Cell;
                    elementType |= ElementType.Container;
                    break;
                case "br":
                    elementType |= ElementType.Break;
                    break;
                case "pre":
                case "h1":
                case "h2":
                case "h3":
                case "h4":
                case "h5":
                case "h6":
                case "ul":
                case "ol":
                case "dl":
                case "dt":
                case "dd":
                    elementType |= ElementType.Break;
                    elementType |= ElementType.Container;
                    break;
                case "li":
                    elementType |= ElementType.Break;
                    elementType |= ElementType.ListItem;
                    elementType |= ElementType.Container;
                    break;
                case "div":
                    elementType |= ElementType.Break;
                    elementType |= ElementType.Container;
                    elementType |= ElementType.IgnoreDoubleBreak;
                    break;
                case "a":
                    elementType |= ElementType.Anchor;
                    break;
                case "meta":
                    break;
                case "title":
                    break;
                case "link":
                    break;
                default:
                    elementType |= ElementType.Container;
                    break;
            }

            return elementType;
        }

        /// <summary>
        /// True only when all bits of type are set, so a combined mask needs every one of its
        /// flags; IsKindOf(None) is always true.
        /// </summary>
        public bool IsKindOf(ElementType type) {
            return (ElementType & type) == type;
        }

        /// <summary>
        /// An end tag always closes the top and text never does. For tags with several flags, the
        /// order of the checks decides: td is tested as Cell before Container and li as ListItem
        /// before Container. They close at the next cell or row, or the next list item, while div,
        /// table and other containers stay open until an end tag.
        /// </summary>
        public bool MustAutoClose(HtmlTagInfo nextTag) {
            if (TagType != HtmlTagType.Start)
                return true;
            if (nextTag.TagType == HtmlTagType.End)
                return true;

            if (nextTag.TagType == HtmlTagType.Text)
                return false;

            // Tags with no category close when the next tag has any category: another meta leaves
            // them open, but a div closes them.
            if (ElementType == ElementType.None)
                return nextTag.ElementType != ElementType.None;

            // A paragraph closes at the next block-breaking tag except br: p followed by div
            // closes, while p followed by br or span stays open.
            if (IsKindOf(ElementType.Paragraph)) {
                return nextTag.IsKindOf(ElementType.Break) && nextTag.Name != "br";
            }
            else if (IsKindOf(ElementType.Cell)) {
                return nextTag.IsKindOf(ElementType.Cell) || nextTag.IsKindOf(ElementType.Row);
            }
            else if (IsKindOf(ElementType.Row)) {
                return nextTag.IsKindOf(ElementType.Row);
            }
            else if (IsKindOf(ElementType.Table)) {
                return false;
            }
            else if (IsKindOf(ElementType.ListItem)) {
                return nextTag.IsKindOf(ElementType.ListItem);
            }
            else if (IsKindOf(ElementType.Container)) {
                return false;
            }
            else if (IsKindOf(ElementType.Body)) {
                // tbody and thead lack Container, so they reach this check and close at the next
                // tbody or thead.
                return nextTag.IsKindOf(ElementType.Body);
            }
            else if (IsKindOf(ElementType.Break)) {
                // Only a tag whose sole flag is Break, such as br opened as a Start tag, gets
                // here, and it closes before any next tag.
                return true;
            }

            // Anchor-only tags such as a fall through to here and are not closed implicitly.
            return false;
        }
        public override string ToString() {
            return String.Format("Name:\"{0}\", Type:{1}", Name, TagType.ToString());
        }


    }
}
