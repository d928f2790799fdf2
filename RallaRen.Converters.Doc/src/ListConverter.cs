/*
 * Builds Open XML numbering definitions from the list tables of a binary Word file. The
 * constructor reads a list count, then every ListData record, then the levels of each list in the
 * same order, because all the level data follows the whole set of list records. ConvertLists emits
 * one AbstractNum per list, identified by its position. It then emits one NumberingInstance per
 * NumList element, and FindIndexbyId links each one to an AbstractNum by lsid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace RallaRen
{
    internal class ListConverter
    {
        private List<ListData> m_list;
        private const Int32 MAX_LENGTH = Int32.MaxValue;

        public List<ListData> List { get { return m_list; } }

        public ListConverter(FileInformationBlock fib, InternalFileStream tableStream)
        {
            // When lcbPlfLst is not positive, List stays empty and ConvertLists emits no
            // AbstractNum.
            if (fib.lcbPlfLst > 0)
            {
                InternalFileReader reader = new InternalFileReader(tableStream);
                reader.BaseStream.Seek(fib.fcPlfLst, SeekOrigin.Begin);
                Int16 cLst = reader.ReadInt16();

                //first part of the register
                m_list = new List<ListData>(Math.Max(0, (int)cLst));
                for (int i = 0; i < cLst; i++)
                    m_list.Add(new ListData(reader, MAX_LENGTH));
                //second part of the register
                for (int i = 0; i < cLst; i++)
                {
                    ListData element = m_list[i];
                    for (int j = 0; j < element.rglvl.Length; j++)
                        element.rglvl[j] = new ListLevel(reader, MAX_LENGTH);
                }
            }
            else
                m_list = new List<ListData>(1);
        }
        public DocumentFormat.OpenXml.Wordprocessing.Numbering ConvertLists(WordDocument doc)
        {
            DocumentFormat.OpenXml.Wordprocessing.Numbering numbering = new DocumentFormat.OpenXml.Wordprocessing.Numbering();

            for (int i = 0; i < m_list.Count; i++)
            {
                ListData listData = m_list[i];
                AbstractNum abstractNum = new AbstractNum();
                // The position in m_list is also what FindIndexbyId returns, so each instance
                // below refers to its AbstractNum by this index.
                abstractNum.AbstractNumberId = i;
                Nsid nsid = new Nsid();
                // A negative lsid prints in two's complement form, so -1 becomes "FFFFFFFF".
                nsid.Val = new HexBinaryValue(String.Format("{0:X8}", listData.lsid));
                abstractNum.Append(nsid);
                MultiLevelType multiLevelType = new MultiLevelType();
                // fHybrid is tested first, so a list with both flags set is treated as hybrid.
                if (listData.fHybrid)
                    multiLevelType.Val = MultiLevelValues.HybridMultilevel;
                else if (listData.fSimpleList)
                    multiLevelType.Val = MultiLevelValues.SingleLevel;
                else
                    multiLevelType.Val = MultiLevelValues.Multilevel;
                abstractNum.Append(multiLevelType);
                TemplateCode templateCode = new TemplateCode();
                templateCode.Val = new HexBinaryValue(String.Format("{0:X8}", listData.tplc));
                abstractNum.Append(templateCode);
                for (int j = 0; j < listData.rglvl.Length; j++)
                {
                    ListLevel level = listData.rglvl[j];
                    Level newLevel = new Level();
                    newLevel.LevelIndex = j;
                    newLevel.StartNumberingValue = new StartNumberingValue();
                    newLevel.StartNumberingValue.Val = level.iStartAt;
                    newLevel.NumberingFormat = new NumberingFormat();
                    // Only nfc values 1 to 59 are cast to the enum. 0 and any other value become
                    // Decimal.
                    if ((level.nfc > 0) && (level.nfc <= 59))
                        newLevel.NumberingFormat.Val = (NumberFormatValues)level.nfc;
                    else
                        newLevel.NumberingFormat.Val = NumberFormatValues.Decimal;
                    newLevel.LevelSuffix = new LevelSuffix();
                    newLevel.LevelSuffix.Val = (LevelSuffixValues)level.ixchFollow;
                    Int32 tableStyleIndead = listData.rgistd[j];
                    // The value 4095, or an index past the end of the style list, leaves the level
                    // without a paragraph style.
                    if (tableStyleIndead != 4095 && tableStyleIndead < doc.StylesList.m_styles.Count)
                    {
                        newLevel.ParagraphStyleIdInLevel = new ParagraphStyleIdInLevel();
                        newLevel.ParagraphStyleIdInLevel.Val = StyleSheetDescription.MakeStyleId(doc.StylesList.m_styles[tableStyleIndead]);
                    }
                    string levelText = level.xst;
                    // Placeholder characters 0 to 8 become %1 to %9, so "\x0000.\x0001" becomes
                    // "%1.%2". The inserted text holds no control characters, so the order of the
                    // replacements does not matter.
                    levelText = levelText.Replace("\x0000", "%1");
                    levelText = levelText.Replace("\x0001", "%2");
                    levelText = levelText.Replace("\x0002", "%3");
                    levelText = levelText.Replace("\x0003", "%4");
                    levelText = levelText.Replace("\x0004", "%5");
                    levelText = levelText.Replace("\x0005", "%6");
                    levelText = levelText.Replace("\x0006", "%7");
                    levelText = levelText.Replace("\x0007", "%8");
                    levelText = levelText.Replace("\x0008", "%9");
                    newLevel.LevelText = new LevelText();
                    newLevel.LevelText.Val = levelText;
                    
                    newLevel.LevelJustification = new LevelJustification();
                    newLevel.LevelJustification.Val = (LevelJustificationValues)level.jc;
                    // Paragraph and run properties are parsed against the document's styles and
                    // copied into the level's own elements through their outer XML.
                    PreviousParagraphProperties previousParagraphProperties = new PreviousParagraphProperties(level.grpprlPapx.ParseParagraphProperties(doc.StylesList, null, doc, null).OuterXml);
                    newLevel.Append(previousParagraphProperties);
                    NumberingSymbolRunProperties numberingSymbolRunProperties = new NumberingSymbolRunProperties(level.grpprlChpx.ParseRunProperties(doc.StylesList, doc).OuterXml);
                    newLevel.Append(numberingSymbolRunProperties);

                    abstractNum.Append(newLevel);
                }
                numbering.Append(abstractNum);
            }
            for (int i = 0; i < doc.NumList.ChildrenElements.Count; i++)
            {
                NumElement element = doc.NumList.ChildrenElements[i];
                NumberingInstance lvl = new NumberingInstance();
                // Instance ids start at 1, so the first NumList element gets id 1.
                lvl.NumberID = (i + 1);
                // An lsid that matches no list gives -1, which is written unchanged.
                Int32 id = FindIndexbyId(List, element.lsid);
                AbstractNumId abstractNumId = new AbstractNumId();
                abstractNumId.Val = id;
                lvl.Append(abstractNumId);
                numbering.Append(lvl);
            }
            return numbering;
        }
        public static int FindIndexbyId(List<ListData> list, int id)
        {
            // Returns the position of the first list whose lsid equals id. It returns -1 when no
            // list matches or the list is empty.
            int index = -1;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].lsid == id)
                {
                    index = i;
                    break;
                }
            }
            return index;
        }
    }
}
