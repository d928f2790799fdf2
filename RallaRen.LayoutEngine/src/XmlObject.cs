using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace RallaRen.LayoutEngine
{
    /// <summary>
    /// Base node of the layout tree. Subclasses override whichever Process overload fits their
    /// context, and the defaults do nothing.
    /// </summary>
    abstract class XmlObject
    {
        protected XmlObject m_parent;
        public virtual void Process(XmlObjectIterator xmlObjectIterator, FixedDocumentBuilder builder) { }

        /// <summary>
        /// Process the XmlObject and build the FixedDocument. To process TableHeader object,
        /// the overload version is called so that the info about TableFosters in the
        /// table are gathered to be processed in order to disable wrapping in the last row.
        /// </summary>
        /// <param name="xmlObjectIterator">XmlObject Iterator.</param>
        /// <param name="builder">Fix Document Builder to be used.</param>
        /// <param name="spraedSheetInfoList">List of SpreadSheetInfo objects representing spreadsheets to 
        /// be built including the spreadsheet being built.</param>
        public virtual void Process(XmlObjectIterator xmlObjectIterator, FixedDocumentBuilder builder, List<SpreadSheetInfo> spraedSheetInfoList) { }

        /// <summary>
        /// Process the XmlObject and build the FixedDocument. To process XmlObjects for
        /// spreadsheet elements such as, spreadsheet, column, format,... the overload version
        /// is called so that the info about the spreadsheet currently being built is used
        /// to process at the current node.
        /// </summary>
        /// <param name="xmlObjectIterator">XmlObject Iterator.</param>
        /// <param name="builder">Fix Document Builder to be used.</param>
        /// <param name="spraedSheetInfo">SpreadSheetInfo object representing spreadsheet
        /// being built.</param>
        public virtual void Process(XmlObjectIterator xmlObjectIterator, FixedDocumentBuilder builder, SpreadSheetInfo spraedSheetInfo) { }

        public void AddChild(XmlObject obj)
        {
            this.m_children.Add(obj);
        }

        public XmlObject Parent
        {
            get
            {
                return m_parent;
            }
            set
            {
                m_parent = value;
            }
        }

        public T GetAncestor<T>() where T : XmlObject
        {
            XmlObject Ancestor = this.m_parent;
            // Walks up the parents to the nearest ancestor of type T, and returns null if none
            // exists.
            while (!(Ancestor is T) && Ancestor != null)
                Ancestor = Ancestor.Parent;

            return (T)Ancestor;
        }

        public virtual bool IsTopLevel
        {
            get
            {
                return false;
            }
        }

        public List<XmlObject> Children
        {
            get
            {
                return m_children;
            }
        }

        public Properties Properties
        {
            get
            {
                return this.m_properties;
            }
            set
            {
                this.m_properties = value;
            }
        }

        #region results functions

        internal string GetProperty(string name, bool checkParent)
        {
            string value = this.m_properties.GetProperty(name);

            // An empty value falls back to the parent, one level only. The parent must not be null
            // when checkParent is true.
            if (value == String.Empty & checkParent)
            {
                return this.m_parent.GetProperty(name, false);
            }

            return value;
        }

        /// <summary>
        /// The local names are swapped against what they hold: rightSpacing holds the left margin.
        /// For example, with left 20, right 10 and first-line 5, the first line gives 25 and later
        /// lines give 30.
        /// </summary>
        internal double GetHorizontalSpacing(bool isFirstLine)
        {
            double rightSpacing = GetLeftSpacing();
            double leftRightSpacing = GetRightSpacing();
            double firstLine = GetFirstLineIndent();

            // for the other lines, left-right spacing is section left spacing + paragraph-left spacing 
            if (!isFirstLine)
                return rightSpacing + leftRightSpacing;

            // left-right spacing is section left spacing - paragraph-first-line indentation + paragrph-left spacing.
            return rightSpacing - firstLine + leftRightSpacing;
        }

        internal double GetLeftSpacing()
        {
            double result;
            // A missing or unparsable value leaves 0, because TryParse sets the result to its
            // default.
            double.TryParse(Properties.GetProperty("margin-left"), out result);
            return result;
        }

        internal double GetRightSpacing()
        {
            double result;
            double.TryParse(Properties.GetProperty("margin-right"), out result);
            return result;
        }

        internal double GetFirstLineIndent()
        {
            double result;
            double.TryParse(Properties.GetProperty("first-line-indent"), out result);
            return result;
        }

        internal double GetTopSpacing()
        {
            double result;
            double.TryParse(Properties.GetProperty("margin-top"), out result);
            return result;
        }

        internal double GetBottomSpacing()
        {
            double result;
            double.TryParse(Properties.GetProperty("margin-bottom"), out result);
            return result;
        }

        internal double GetFontSize(bool checkParent)
        {
            double result;

            // The non-short-circuit & parses first, then falls back to the parent's own value
            // only. A missing size, or a size of 0, gives DefaultFontSize.
            if (!double.TryParse(Properties.GetProperty("font-size"), out result) & checkParent)
            {
                return Parent.GetFontSize(false);
            }

            if (result == 0)
            {
                result = LayoutInfo.DefaultFontSize;
            }

            return result;
        }

        internal double GetLineHeight()
        {
            double result;
            double.TryParse(this.Properties.GetProperty("line-spacing"), out result);
            return result;
        }

        #endregion


        /// <summary>
        /// Returns the leading Break of this subtree, skipping leading bullets. Only the first
        /// non-bullet child is examined, recursively.
        /// </summary>
        internal Break StartsWithBreak()
        {
            if (this is Break)
                return this as Break;
            else
            {
                foreach (XmlObject child in m_children)
                {
                    if (child is Bullet) // if the first child was a bullet, ignore it
                        continue;
                    else
                        return child.StartsWithBreak();
                }
            }

            return null;
        }

        /// <summary>
        /// Whether the object is an inline leaf type, such as Run, Break and Text.
        /// </summary>
        public virtual bool IsInlineLeafType()
        {
            return false;
        }

        /// <summary>
        /// True if any descendant has inline content. Leaf types are expected to override this.
        /// </summary>
        public virtual bool HasInlineContent()
        {
            foreach (XmlObject child in m_children)
            {
                if (child.HasInlineContent())
                    return true;
            }

            return false;
        }

        internal double GetVerticalSpacing() // top spacing + bottom spacing
        {
            double topSpacing = GetTopSpacing();
            double bottomSpacing = GetBottomSpacing();

            return (topSpacing + bottomSpacing);
        }

        protected List<XmlObject> m_children = new List<XmlObject>(5);
        protected Properties m_properties = new Properties();
    }
}
