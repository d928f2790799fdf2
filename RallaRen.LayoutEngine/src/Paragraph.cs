/*
 * Lays out one paragraph. It loads its children from the iterator and gathers the inline leaves
 * (text, tabs, breaks) in document order. Adjacent text leaves with no space between them are
 * linked so a line cannot break inside the word. It then processes any bullet and chooses between
 * the normal builder and a derived one for short tabbed lines. Inside BeginElement/EndElement it
 * emits a leading break first, then the indent, then the children with trailing whitespace
 * trimmed. When the paragraph ends up with no inline content, the builder either gives it the
 * height of an empty paragraph or, for an empty bulleted paragraph with "collapse-if-empty" set,
 * emits nothing for its children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RallaRen.DocumentConversion;
using RallaRen.PreviewGeneration.Common;
using RallaRen.PreviewGen.Common;

namespace RallaRen.LayoutEngine
{
    internal class Paragraph : XmlObject
    {
        /// <summary>
        /// Starts with an empty child list, which LoadChildren replaces when Process runs with an
        /// iterator.
        /// </summary>
        public Paragraph(int heading)
        {
            m_children = new List<XmlObject>(1);
            m_Heading = heading;
        }

        /// <summary>
        /// Pre-increments, so the first call returns 1, then 2, and so on.
        /// </summary>
        public int NextTextIndex() { return ++m_CurrentTextIndex; }

        public override void Process(XmlObjectIterator iter, FixedDocumentBuilder _builder)
        {
            var builder = _builder;
            // Must run first: every later step reads m_children and the leaf list built from it.
            LoadChildren(iter);

            //Collects the inline leaf nodes (Text, break and Flyline)
            var leafNodes = new List<XmlObject>();
            CollectInlineLeafNodes(this, leafNodes);
            // Word-continuation marks are set before any child is processed, so layout can already
            // honour them.
            MarkIllegalLineBreakPoints(leafNodes, builder.SettingsScope.FontResolver);

            bool result;
            // A missing property yields an empty string, which TryParse rejects, so the flag
            // defaults to false; only "true" in any letter case enables it.
            if (!bool.TryParse(Properties.GetProperty("collapse-if-empty"), out result))
            {
                result = false;
            }

            // Only the first direct Bullet child is handled; later Bullets are ignored here.
            foreach (XmlObject node in m_children)
            {
                if (node.GetType() == typeof(Bullet))
                {
                    Bullet bullet = (Bullet)node;
                    bullet.HandleBullet();
                    break;
                }
            }

            // A derived builder is used only when settings suppress line breaks at tabs and the
            // paragraph has a tab with no more than 80 characters of text in total.
            bool useTabularLayout = builder.SettingsScope.TabsSuppressLineBreaks && HasPossibleTabularLayout(leafNodes);
            if (useTabularLayout)
            {
               builder = builder.GetDerivedBuilder(true);
            }

            builder.BeginElement(this);
            // From here on the paragraph counts as having started output.
            m_HasStartedProcessingContent = false;

            var leadingBreak = StartsWithBreak();

            // A break at the very start is emitted before the indent and then removed from its
            // parent, so the child loop below does not emit it again.
            if (leadingBreak != null)
            {
                leadingBreak.Process(iter, builder);
                leadingBreak.Parent.Children.Remove(leadingBreak);
            }

            builder.HandleIndent(this);

            // Collapsing applies only when the flag is set, the first child is a Bullet and the
            // paragraph has no non-whitespace text.
            bool collapseIfEmpty = false;
            //Can be extended for all the bullet types
            if (result && m_children.Count >= 1)
            {
                if (m_children[0] is Bullet)
                {
                    collapseIfEmpty = !HasInlineContent();
                }
            }

            if (!collapseIfEmpty)
            {
                //Process will remove the extra space and then proceed with child paragraph procssing
                bool runFirstChild = true;
                // Walks runs from last to first. Within each run it trims trailing whitespace from
                // its Text children in order, and stops all trimming once a trimmed text is
                // non-empty. Example: a last run with "x  " becomes "x" and no earlier run is
                // touched; a last run with only "  " becomes empty and the run before it is
                // trimmed next.
                for (int i = m_children.Count - 1; i >= 0; i--)
                {
                    if (m_children[i] is Run && m_children[i].Children.Count > 0 && runFirstChild)
                    {
                        foreach (XmlObject text in m_children[i].Children)
                        {
                            if (text is Text)
                            {
                                var newText = ((Text)text).GetTextContent().TrimEnd();
                                ((Text)text).SetTextContent(newText);

                                if (!string.IsNullOrEmpty(newText) == true)
                                {
                                    runFirstChild = false;
                                    break;
                                }
                            }
                        }
                    }
                }
                foreach (XmlObject node in m_children)
                {
                    node.Process(null, builder);
                }
            }

            // Uses the raw flag, not collapseIfEmpty. An empty paragraph without
            // "collapse-if-empty" gets the empty-paragraph height; with the flag set it gets none,
            // even without a bullet.
            if (!result && !HasInlineContent())
            {
                 builder.HandleEmptyParagraphHeight(this);
            }

            // The second argument is true only when a leading break was emitted and nothing
            // visible follows it.
            builder.EndElement(this, leadingBreak != null && !HasInlineContent());

            // Disposes only the derived builder created above; the caller's builder is never
            // disposed here.
            if (useTabularLayout)
                {
                    builder.Dispose();
                    builder = _builder;
                }
        }

        /// <summary>
        /// Returns false as soon as the running text length passes 80. Example: texts of 50 and 31
        /// characters make 81, which is too long; 50 and 30 make 80, which is allowed.
        /// </summary>
        private static bool HasPossibleTabularLayout(List<XmlObject> leafNodes)
        {
            if (!HasTabs(leafNodes))
                return false;

            int textLength = 0;
            foreach (XmlObject node in leafNodes)
            {
                Text nodeText = node as Text;
                if (nodeText != null)
                {
                    textLength += nodeText.GetTextContent().Length;
                   
                    if (textLength > MAX_PARA_TEXT_LENGTH_FOR_TABULAR_LAYOUT)
                    {
                        return false;
                    }
                }
            }
           
            return true;
        }

        private static bool HasTabs(List<XmlObject> leafNodes)
        {
            foreach (XmlObject node in leafNodes)
            {
                if (node is Tab)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Goes backwards so each pair's right-hand node is handled before its left-hand one. A
        /// pair is linked only when both leaves are Text and no space sits at their boundary.
        /// Example: "hel" followed by "lo" is linked; "hel " followed by "lo" is not, and neither
        /// is text separated by a tab leaf.
        /// </summary>
        private void MarkIllegalLineBreakPoints(List<XmlObject> leafNodes, IFontResolver fontResolver)
        {
            for (int i = leafNodes.Count - 1; i != -1; --i)
            {
                var current = leafNodes[i] as Text;
                var next = i + 1 == leafNodes.Count ? null : leafNodes[i + 1] as Text;

                if (current != null && next != null && !current.GetTextContent().EndsWith(" ") && !next.GetTextContent().StartsWith(" "))
                {
                    MarkIllegalLineBreakPoint(current, next, fontResolver);
                }
            }
        }

        /// <summary>
        /// The left node records the width of the continuing word from the right node; the right
        /// node is barred from starting a new line.
        /// </summary>
        private static void MarkIllegalLineBreakPoint(Text current, Text next, IFontResolver fontResolver)
        {
            current.SetWordTailFrom(next, fontResolver);
            next.SetPreventBreakBefore();
        }

        /// <summary>
        /// Depth-first, so leaves come out in document order; containers that are not inline leaves
        /// are searched but not added.
        /// </summary>
        private void CollectInlineLeafNodes(XmlObject obj, List<XmlObject> leafNodes)
        {
            foreach (XmlObject o in obj.Children)
            {
                if (o.IsInlineLeafType())
                {
                    leafNodes.Add(o);
                }
                else
                {
                    CollectInlineLeafNodes(o, leafNodes);
                }
            }
        }

        private void LoadChildren(XmlObjectIterator iter)
        {
            if (iter != null)
            {
                // Replaces the child list with the iterator's children and re-parents each one to
                // this paragraph; with a null iterator the existing children are kept.
                m_children = iter.GetChildren().Children;

                foreach (XmlObject o in m_children)
                {
                    o.Parent = this;
                }
            }
        }

        public override bool IsTopLevel
        {
            get { return true; }
        }

        #region Property: HasStartedProcessingContent
        public bool HasStartedProcessingContent
        {
            get { return m_HasStartedProcessingContent; }
        }
        /// <summary>
        /// Used to identify if content has been generated for this paragraph.
        /// if content has begun processing, then we cannot page-break
        /// before the paragraph.
        /// </summary>
        private bool m_HasStartedProcessingContent = true;
        #endregion

        #region Heading: Used to identify a heading.
        public int Heading
        {
            get { return m_Heading; }
        }
        #endregion

        #region Width: For irregular layout engine
        public float Width
        {
            get { return m_Width; }
            set { m_Width = value; }
        }
        #endregion Width

        private int m_CurrentTextIndex = 0;
        private int m_Heading = 0;
        private float m_Width = 0;
        private const int MAX_PARA_TEXT_LENGTH_FOR_TABULAR_LAYOUT = 80;
        private List<TabStop> m_TabStops = new List<TabStop>();

        /// <summary>
        /// Uses an exact type match, so subclasses of Bullet are not returned.
        /// </summary>
        public Bullet GetBullet()
        {
            foreach (XmlObject obj in m_children)
            {
                if (obj.GetType() == typeof(Bullet))
                {
                    return (Bullet)obj;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true if paragrapgh is rtl.
        /// </summary>
        /// <returns></returns>
        public bool IsBIDI()
        {
            // An empty value or "false" in any case means left-to-right; any other value, such as
            // "0", counts as right-to-left.
            var bidi = this.GetProperty("bidi", false);
            if (string.IsNullOrEmpty(bidi) || string.Equals(bidi, "false", StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// True only for a paragraph whose single text node can be emitted unmeasured. There may be
        /// at most one direct Text child. Text children of the first child are then added to the
        /// count, which must come to exactly one. Example: one Run child holding one Text passes;
        /// two Texts in that run fail.
        /// </summary>
        public bool HasOptimizedText()
        {
            if (m_children.Count == 0)
            {
                return false;
            }
            var textNodes = new List<XmlObject>();
            textNodes.AddRange(m_children.FindAll(obj => obj.GetType() == typeof(Text)));

            if (textNodes.Count > 1)
            {
                return false;
            }

            textNodes.AddRange(m_children[0].Children.FindAll(obj => obj.GetType() == typeof(Text)));
            if (textNodes.Count != 1)
            {
                return false;
            }

            return ((Text)textNodes[0]).CanAddWithoutMeasuring();
        }

        /// <summary>
        /// Get the last white space index from the given string
        /// </summary>
        /// <param name="str">string to get whitespace index</param>
        /// <returns>Index of last white space, if contains white spaces else -1</returns>
        private int GetLastWhiteSpaceFromString(string str)
        {
            if (str.Length == 0)
                return -1;
            for (int i = str.Length - 1; i >= 0; i--)
            {
                if (char.IsWhiteSpace(str[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Get the first white space index from the given string
        /// </summary>
        /// <param name="str">string to get whitespace index</param>
        /// <returns>Index of first white space, if contains white spaces else -1</returns>
        private int GetFirstWhiteSpaceFromString(string str)
        {
            if (str.Length == 0)
                return -1;
            for (int i = 0; i <= str.Length-1; i++)
            {
                if (char.IsWhiteSpace(str[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        public List<TabStop> TabStops
        {
            get { return m_TabStops; }
        }
    }
}
