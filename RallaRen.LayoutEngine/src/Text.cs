/*
 * Holds one piece of text content and sends it to the builder. Before sending, it takes vertical
 * alignment from its parent run. Text whose paragraph sits alone in a non-wrapping table cell
 * takes the builder's optimized path without measuring; other text goes through normal measured
 * layout. It also keeps the line-break marks that Paragraph sets when a word continues into the
 * next node.
 */
using System;
using System.Text;
using RallaRen.PreviewGeneration.Common;

namespace RallaRen.LayoutEngine
{
	class Text : XmlObject
	{
        readonly StringBuilder m_Text = new StringBuilder();
	    bool m_PreventBreakBefore;
	    WordTail m_WordTail;

		public Text()
		{
		}

        public enum VerticalAlignmentValue
        {
            Baseline,
            Subscript,
            Superscript
        }

        /// <summary>
        /// Subscript and superscript text is drawn at 60 percent of the font size.
        /// </summary>
        public const float SubscriptSuperscriptFontScaleFactor = 0.6f;

		public override void Process(XmlObjectIterator iter, FixedDocumentBuilder builder)
		{
            var parentRun = Parent as Run;
		    
            if (parentRun != null)
            {
                ApplyVerticalAlignment(parentRun);
            }

            if (CanAddWithoutMeasuring())
            {
                builder.AddTextOptimized(this);
            }
            else
            {
                builder.AddText(this);
            }
        }

        private void ApplyVerticalAlignment(Run parentRun)
        {
            // Only "subscript" and "superscript" change the value; anything else leaves the
            // current alignment, Baseline by default.
            switch (parentRun.Properties.GetProperty("vertAlign"))
            {
                case "subscript":
                    VerticalAlignment = VerticalAlignmentValue.Subscript;
                    break;

                case "superscript":
                    VerticalAlignment = VerticalAlignmentValue.Superscript;
                    break;
            }
        }

	    public void AddTextContent(string text)
        {
            m_Text.Append(text);
        }

        public void SetTextContent(string text)
        {
            m_Text.Clear();
            m_Text.Append(text);
        }

        public string GetTextContent()
        {
            return m_Text.ToString();
        }

        /// <summary>
        /// All of these must hold: there is an ancestor paragraph, it is not right- or
        /// center-aligned, its "wrap" is "true" in any case, and its direct parent is a table cell.
        /// That cell must not wrap text and must have at most one child. Example: a left-aligned
        /// paragraph alone in a non-wrapping cell qualifies; the same paragraph outside a table
        /// does not.
        /// </summary>
        public bool CanAddWithoutMeasuring()
        {
            var ancestorParagraph = GetAncestor<Paragraph>();
            if (ancestorParagraph == null)
            {
                return false;
            }

            var alignment = ancestorParagraph.Properties.GetProperty("text-align");
            if (alignment.Equals("right") || alignment.Equals("center"))
            {
                return false;
            }

            if (string.Compare(ancestorParagraph.Properties.GetProperty("wrap"),"true",true)!=0)
            {
                return false;
            }
            
            var tableCellParent = ancestorParagraph.Parent as TableCell;
            if (tableCellParent != null)
            {
                if (tableCellParent.WrapText)
                {
                    return false;
                }

                if (tableCellParent.Children.Count > 1)
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        public override bool IsInlineLeafType()
        {
            return true;
        }

        /// <summary>
        /// Whitespace-only text counts as empty, which is what lets Paragraph treat it as having no
        /// content.
        /// </summary>
        public override bool HasInlineContent()
        {
            string s = GetTextContent();
            if (s == null)
	        {
		        return false;
	        }
            return !String.IsNullOrEmpty(s.Trim());
        }

        public VerticalAlignmentValue VerticalAlignment { get; private set; }

        public bool PreventBreakBefore
	    {
		    get { return m_PreventBreakBefore; }
	    }
        
        /// <summary>
        /// 0 unless Paragraph linked this text to a following word fragment.
        /// </summary>
        public float WordTailWidth
	    {
	        get
	        {
                if (m_WordTail == null)
                {
                    return 0f;
                }

                return m_WordTail.TotalExtraWidth;
	        }
	    }

	    public void SetPreventBreakBefore()
	    {
	        m_PreventBreakBefore = true;
	    }

        /// <summary>
        /// Measures the continuing word from the next text node with the given font resolver.
        /// </summary>
        internal void SetWordTailFrom(Text next, IFontResolver fontResolver)
	    {
	        m_WordTail = new WordTail(next, fontResolver);
	    }

	}
}
