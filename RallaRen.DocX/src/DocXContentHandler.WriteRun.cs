using System.Linq;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using WordprocessingML = DocumentFormat.OpenXml.Wordprocessing;
using Vml = DocumentFormat.OpenXml.Vml;
using Office = DocumentFormat.OpenXml.Vml.Office;

namespace RallaRen
{
    partial class DocXContentHandler
    {
        /// <summary>
        /// Writes a run as a "run" element carrying the run's cascaded properties (its RunPr
        /// annotation) around its content in document order: text, tabs, breaks, symbols, drawings
        /// and embedded objects. Field characters open and close the field whose instruction text
        /// WriteText reads.
        /// </summary>
        ///<param name="run">Input run.</param>
        ///<param name="xmlWriter">Output xml writer.</param>
        ///<param name="lastParagraph">Whether the run is in the last paragraph of a section.</param>
        public void WriteRun(WordprocessingML.Run run, XmlWriter xmlWriter, bool lastParagraph)
        {
            if (run == null)
                return;

            xmlWriter.WriteStartElement("run");
            RunPr runProperties = run.Annotation<RunPr>();
            if (runProperties != null)
            {
                runProperties.WriteAttributes(xmlWriter);
            }

            foreach (OpenXmlElement runChild in run.ChildElements)
            {
                if (runChild is Text)
                {
                    WriteText((Text)runChild, xmlWriter);
                }
                else if (runChild is TabChar)
                {
                    WriteTab(xmlWriter);
                }
                else if (runChild is PositionalTab)
                {
                    WriteTab(xmlWriter, (PositionalTab)runChild);
                }
                else if (runChild is Break)
                {
                    WriteBreak(xmlWriter, (Break)runChild, lastParagraph);
                }
                else if (runChild is CarriageReturn)
                {
                    WriteBreak(xmlWriter, new Break(), lastParagraph);
                }
                else if (runChild is SymbolChar)
                {
                    WriteSymbol(xmlWriter, (SymbolChar)runChild);
                }
                else if (runChild is FieldChar)
                {
                    OpenOrCloseField(GetAttribute(runChild, "fldCharType"));
                }
                else if (runChild is FieldCode)
                {
                    FieldCh.InstrText = runChild.InnerText;
                }
                else if (runChild is EmbeddedObject)
                {
                    HandleOleObj(runChild.Descendants<Office.OleObject>().FirstOrDefault());
                    ConvertAndDraw(xmlWriter, runChild);
                }
                else if (PictureContainsAGroup(runChild))
                {
                    // Each shape of a VML group is converted on its own, inside a shallow copy of
                    // the run and picture, under the group's drawing.
                    OpenXmlElement runCopy = run.CloneNode(false);
                    OpenXmlElement pictureCopy = runChild.CloneNode(false);
                    runCopy.AppendChild(pictureCopy);
                    WriteVmlElement(runChild.Descendants<Vml.Group>().First(), pictureCopy, xmlWriter);
                }
                else if (IsDrawingMlOrVmlPicture(runChild))
                {
                    ConvertAndDraw(xmlWriter, runChild);
                }
            }

            xmlWriter.WriteEndElement();
        }
    }
}
