using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using RallaRen.DocumentAssembly.Engine.Objects;
using A = DocumentFormat.OpenXml.Drawing;
using C = DocumentFormat.OpenXml.Drawing.Charts;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace RallaRen.DocumentAssembly.Engine
{
    internal partial class DocXExport : DocumentExportContext
    {
        /// <summary>
        /// Shapes and charts sit in a run of the paragraph that holds the drawing, or else of the
        /// last paragraph of the current section (a new one when the section has none).
        /// </summary>
        internal override OpenXmlElement Write(DrawingObject drawingObj, OpenXmlElement parent, DrawingData dd)
        {
            Run run = new Run();
            Paragraph para = parent as Paragraph ?? GetLastParagraphInCrtSection();
            if (para == null)
            {
                para = new Paragraph();
                parent.Append(para);
            }
            para.Append(run);

            AddShape(drawingObj, run, dd);
            AddChart(drawingObj, run, dd);
            return null;
        }

        internal override ChartPart AddChartPart()
        {
            return m_Document.MainDocumentPart.AddNewPart<ChartPart>("chart" + m_ChartId);
        }

        /// <summary>
        /// Writes the chart inline in the run; its r:id is the one AddChartPart gave the part.
        /// </summary>
        internal override void AddChartInCurrentPage(DrawingObject drawingObj, OpenXmlElement parent, DrawingData dd)
        {
            Drawing drawing;
            DW.Inline inline;
            BuildInlineDrawing(Utils.SafeAbs(PixelsToEmus(dd.Width)), Utils.SafeAbs(PixelsToEmus(dd.Height)), 0L, 0L, 0L, 0L, out drawing, out inline);
            inline.Append(new A.Graphic(new A.GraphicData(new C.ChartReference { Id = "chart" + m_ChartId })
            {
                Uri = "http://schemas.openxmlformats.org/drawingml/2006/chart"
            }));
            parent.Append(drawing);
        }

        /// <summary>
        /// The last body paragraph, unless it already closes an earlier section.
        /// </summary>
        private Paragraph GetLastParagraphInCrtSection()
        {
            Paragraph last = m_Document.MainDocumentPart.Document.Body.Elements<Paragraph>().LastOrDefault();
            if (last == null || (last.ParagraphProperties != null && last.ParagraphProperties.SectionProperties != null))
            {
                return null;
            }
            return last;
        }

        /// <summary>
        /// A section the size of the current page (pixels to twips), with no margins. The page
        /// background image is not drawn in Word output.
        /// </summary>
        private SectionProperties CreateSectionProperties(string backgroundResourceId)
        {
            return new SectionProperties(
                new PageSize
                {
                    Width = (UInt32Value)(uint)PtToTwips(PixelsToPoints(m_PageObject.PageWidth)),
                    Height = (UInt32Value)(uint)PtToTwips(PixelsToPoints(m_PageObject.PageHeight))
                },
                new PageMargin { Top = 0, Bottom = 0, Left = 0U, Right = 0U, Header = 0U, Footer = 0U, Gutter = 0U });
        }
    }
}
