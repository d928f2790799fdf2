/*
 * Holds a paragraph's margins, spacing, size and background parsed from attributes, and writes its
 * children as paragraph elements through the export context. Drawings and other children are
 * written in two separate passes, each opening its own paragraph element. During a pass, a child
 * may make the context ask for its last written element to be moved into a fresh paragraph.
 * GetLayoutHeight gives the vertical space the paragraph takes for layout reservation.
 */
using DocumentFormat.OpenXml;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System;

namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class ParagraphObject : BaseObject
    {
        public double MarginLeft { get; private set; }
        public double MarginTop { get; private set; }
        public double MarginRight { get; private set; }
        public double MarginBottom { get; private set; }
        /// <summary>
        /// Spacing after this paragraph (in points).
        /// </summary>
        public int SpaceAfter { get; private set; }

        /// <summary>
        /// Spacing before this paragraph (in points).
        /// </summary>
        public int SpaceBefore { get; private set; }

        private double m_width;
        private double m_height;

        private Brush m_background;

        public void SetBackground(Brush color)
        {
            m_background = color;
        }

        public void ExtractProperties(Dictionary<string,string> attributes)
        {
            if (attributes.ContainsKey("background"))
            {
                m_background = ColorHelper.GetBrushFromColorString(attributes["background"]);
            }
            float spaceAfter;
            // Spacing is parsed as float and truncated toward zero, so "6.8" becomes 6; a value
            // that does not parse leaves the old spacing.
            if (attributes.ContainsKey("space-after") && float.TryParse(attributes["space-after"], out spaceAfter))
            {
                SpaceAfter = (int)spaceAfter;
            }
            float spaceBefore;
            if (attributes.ContainsKey("space-before") && float.TryParse(attributes["space-before"], out spaceBefore))
            {
                SpaceBefore = (int)spaceBefore;
            }
            if (attributes.ContainsKey("margin-left"))
            {
                MarginLeft = Convert.ToDouble(attributes["margin-left"]);
            }
            if (attributes.ContainsKey("margin-top"))
            {
                MarginTop = Convert.ToDouble(attributes["margin-top"]);
            }
            if (attributes.ContainsKey("margin-right"))
            {
                MarginRight = Convert.ToDouble(attributes["margin-right"]);
            }
            if (attributes.ContainsKey("margin-bottom"))
            {
                MarginBottom = Convert.ToDouble(attributes["margin-bottom"]);
            }
        }

        public double Width { get { return m_width; } set { m_width = value; } }
        public double Height { get { return m_height; } set { m_height = value; } }

        public override void Write(DocumentExportContext ctx, OpenXmlElement xmlElement)
        {
            //Separate the children: Text and Drawing objects need to be treated differently.
            var children = new List<BaseObject>();
            var textChildren = new List<BaseObject>();
            foreach (BaseObject child in Children)
            {
                if (child is DrawingObject)
                {
                    children.Add(child);
                }
                else
                {
                    textChildren.Add(child);
                }
            }

            //First, write the drawing children.
            if (children.Any())
            {
                WriteParagraphChildren(ctx, xmlElement, children);
                // Called after the drawings and before the text, so a paragraph with both kinds
                // produces two paragraph elements and reports one top-level end in between.
                ctx.OnEndTopLevelObject(this);
            }
            //Then, write the text children.
            if (textChildren.Any())
            {
                WriteParagraphChildren(ctx, xmlElement, textChildren);
            }
        }

        private void WriteParagraphChildren(DocumentExportContext ctx, OpenXmlElement xmlElement,
                                            IEnumerable<BaseObject> children)
        {
            // paragraph is reassigned when a child splits it, so later children go into the newest
            // paragraph element.
            OpenXmlElement paragraph = ctx.Write(this, xmlElement);
            foreach (BaseObject child in children)
            {
                child.Write(ctx, paragraph);
                // The context sets this thread-static value; when it is not -1, the last element
                // written is moved into a new paragraph and the value is reset, so the next child
                // does not split again. Last() throws InvalidOperationException if the paragraph
                // has no child elements.
                if (DocumentExportContext.m_LastIndexTextObject != -1)
                {
                    OpenXmlElement parapragraph_lv1 = paragraph.ChildElements.Last();
                    paragraph.RemoveChild(parapragraph_lv1);
                    
                    paragraph = ctx.Write(this, xmlElement);
                    paragraph.Append(new OpenXmlElement[] {parapragraph_lv1});
                    DocumentExportContext.m_LastIndexTextObject = -1;
                }
                
            }

            // Only the paragraph element current at the end is passed to EndParagraph.
            ctx.EndParagraph(paragraph);
        }

        public override double GetLayoutHeight(DocumentExportContext ctx)
        {
            // Spacing before and after is not counted; only Height and the top and bottom margins
            // are.
            double height = Height + MarginTop + MarginBottom;

            double maxTopLeftImageHeight = 0.0;
            foreach (BaseObject child in Children)
            {
                var image = child as DrawingObject;
                if (image == null)
                {
                    continue;
                }
                // Takes the tallest forced-inline drawing rather than a sum: Height 20, margins 5
                // and 5, and such drawings of 30 and 40 give 20 + 10 + 40 = 70. A drawing that is
                // not also inline adds 0, since DrawingObject.GetLayoutHeight returns 0 for it.
                if (ctx.IsForcedInlineDrawing(image))
                {
                    maxTopLeftImageHeight = Math.Max(maxTopLeftImageHeight, image.GetLayoutHeight(ctx));
                }
            }

            height += maxTopLeftImageHeight;

            return height;
        }
    }
}
