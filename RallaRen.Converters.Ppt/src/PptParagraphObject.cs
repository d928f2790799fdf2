using System;
using System.Collections.Generic;
using System.Xml;

namespace RallaRen
{
    /// <summary>
    /// One paragraph of a text box: its paragraph run and its text runs. Parse layers the master
    /// style of its level and text type, the ruler and its own run; Write gives a para element.
    /// </summary>
    internal class PptParagraphObject : PptObject
    {
        private readonly List<PptRunObject> m_runs = new List<PptRunObject>(2);
        private readonly PptParagraphProperties m_paragraphProperties = new PptParagraphProperties();

        public PptParagraphObject()
        {
            m_paragraphProperties.Parent = this;
        }

        public ParagraphRun ParagraphRun { get; set; }

        /// <summary>The paragraph's place in its text box, from 1.</summary>
        public int OrderNumber { get; set; }

        public int Level
        {
            get { return ParagraphRun == null ? 0 : ParagraphRun.IndentLevel; }
        }

        public List<PptRunObject> RunChildren
        {
            get { return m_runs; }
        }

        public PptParagraphProperties ParagraphProperties
        {
            get { return m_paragraphProperties; }
        }

        public void AddPptRunObject(PptRunObject run)
        {
            m_runs.Add(run);
        }

        public bool IsEmptyParagraph()
        {
            return m_runs.TrueForAll(run => String.IsNullOrEmpty(run.Text) || run.Text == "\0");
        }

        public override void Parse()
        {
            PptTextBoxObject textBox = GetParent<PptTextBoxObject>();
            m_paragraphProperties.Level = Level;
            PptSlide slide = GetParent<PptSlide>();
            if (slide != null)
            {
                slide.MasterSlideHandler.ExtractProperties(m_paragraphProperties, Level, textBox.TextType);
            }
            m_paragraphProperties.UpdateProperties(textBox.TextRuler);
            m_paragraphProperties.UpdateProperties(ParagraphRun);

            // The PowerPoint 2000 formatting lists the paragraphs in order.
            if (textBox.StyleTextProp9AtomList.Count > 0 && OrderNumber > 0
                && OrderNumber <= textBox.StyleTextProp9AtomList[0].ParagraphRun9List.Count)
            {
                m_paragraphProperties.UpdateProperties(textBox.StyleTextProp9AtomList[0].ParagraphRun9List[OrderNumber - 1]);
            }

            foreach (PptRunObject run in m_runs)
            {
                run.Parse();
            }
        }

        public override void Write(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("para");
            m_paragraphProperties.Write(xmlWriter);
            foreach (PptRunObject run in m_runs)
            {
                run.Write(xmlWriter);
            }
            xmlWriter.WriteEndElement();
        }
    }
}
