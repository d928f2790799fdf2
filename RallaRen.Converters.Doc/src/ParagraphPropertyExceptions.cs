/*
 * Turns a paragraph property record into an Open XML ParagraphProperties element; the record is a
 * two-byte style index followed by property modifiers. The constructor hands the bytes after the
 * index to the base class, which fills m_grpprl. If a huge-papx modifier is present, the
 * constructor replaces that list with one read from the data stream. ParseParagraphProperties then
 * walks m_grpprl once, filling spacing, indentation, border, numbering and tab containers, and
 * attaches each container only if it ended up with content. AddProperty and SetSprm let callers
 * merge modifiers into m_grpprl before parsing.
 */
using System;
using System.Collections.Generic;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using ParagraphProperties = DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties;

namespace RallaRen
{
    /// <summary>
    /// Element that represents Paragrpah properties SPRMs
    /// In BIFF file format represented as PAPX struction - Paragraph properties
    /// </summary>
    internal class ParagraphPropertyExceptions : PropertyExceptions
    {
        /// <summary>
        ///  1 / 1440 in / 567 cm - 1 / 20 pt, known as 'Twips' 
        /// </summary>
        public static readonly float TWIPS_TO_PX = 1 / 15f;
        /// <summary>
        /// Style index taken from the first two bytes of the record. ParseParagraphProperties uses
        /// it to look up the paragraph style id.
        /// </summary>
        public ushort m_istd;        
        public ParagraphPropertyExceptions()
        {
        }

        /// <summary>
        /// Creates and parse properties which form the paragraph properties
        /// #.Reads istd property value 
        /// #.Reads grpprl list of properties
        /// </summary>
        /// <param name="bytes">Bytes with information about the properties</param>
        public ParagraphPropertyExceptions(byte[] bytes, InternalFileStream dataStream)
            : base(new List<byte>(bytes).GetRange(2, bytes.Length - 2).ToArray())
        {
            if (bytes.Length != 0)
            {
                // The style index is the first two bytes, little-endian; the base constructor
                // already received only the bytes after them.
                m_istd = BitConverter.ToUInt16(bytes, 0);
            }

            // A huge-papx modifier is matched either by its enum value or by raw opcode 0x6646.
            // Its first four argument bytes give an offset into the data stream, where a two-byte
            // length precedes the real modifier bytes.
            foreach(var sprm in m_grpprl)
            {
                if(sprm.OpCode == SinglePropertyModifier.OperationCode.sprmPHugePapx ||
                    (ushort)sprm.OpCode == 0x6646)
                {
                    var reader = new InternalFileReader(dataStream);
                    var fc = BitConverter.ToUInt32(sprm.Arguments, 0);
                    byte[] lenBytes = new byte[2];
                    // Reads the two-byte length stored at offset fc in the data stream. ReadBytes
                    // below then takes that many bytes through the reader.
                    dataStream.Read(lenBytes, 0, 2, (int)fc);
                    var lenPapx = BitConverter.ToUInt16(lenBytes, 0);

                    // skip first two bytes of papx, because these are insignificant
                    var papx = new PropertyExceptions(reader.ReadBytes(lenPapx));
                    // The foreach keeps enumerating the original list, so reassigning m_grpprl
                    // here does not disturb the loop. The huge-papx modifier is then removed from
                    // the new list if it appears there.
                    m_grpprl = papx.m_grpprl;
                    m_grpprl.Remove(sprm);
                }
            }
        }

        /// <summary>
        /// True only when the index is both below 0x0FFF and below count. For example, count 10
        /// accepts 0 through 9 and rejects 10.
        /// </summary>
        public bool IstdIsValid(int count)
        {
            if (m_istd < 0x0FFF && m_istd < count)
                return true;
            return false;
        }

        /// <summary>
        /// Replaces every existing modifier with this code, or appends source if none has it, so a
        /// call adds at most one entry.
        /// </summary>
        public void AddProperty(SinglePropertyModifier.OperationCode code, SinglePropertyModifier source)
        {            
            if (HasPropertyCode(code))
                SetSprm(code, source);
            else
                m_grpprl.Add(source);
        }

        public bool HasPropertyCode(SinglePropertyModifier.OperationCode code)
        {
            foreach (SinglePropertyModifier sprm in m_grpprl)
            {
                if (sprm.OpCode == code)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Every matching entry is replaced, not just the first; nothing is added when no entry has
        /// the code.
        /// </summary>
        public void SetSprm(SinglePropertyModifier.OperationCode code, SinglePropertyModifier source)
        {
            for (int i = 0; i < m_grpprl.Count; i++)
            {
                if (m_grpprl[i].OpCode == code)
                {
                    m_grpprl[i] = source;
                }
            }
        }

        /// <summary>
        /// An 8-byte border argument gives its width from byte 4, and a 4-byte argument gives it
        /// from the low byte of its first two bytes. Any other length gives an empty string, which
        /// callers treat as no size. For example, a 4-byte argument starting 0x18 0x06 reads
        /// 0x0618, which truncates to 0x18 and returns "24".
        /// </summary>
        private string GetBoderWidth(byte[] data)
        {
            var width = string.Empty;
            if (data.Length == 8)
            {
                width = data[4].ToString();
            }
            if (data.Length == 4)
            {
                width = ((byte)BitConverter.ToUInt16(data, 0)).ToString();
            }
            return width;
        }

        /// <summary>
        /// Parsing SPRMs related to Paragraph properties
        /// </summary>
        public ParagraphProperties ParseParagraphProperties(StyleSheet sheet, CharacterPropertyExceptions paraEndChpx, WordDocument document, SectionPropertyExceptions sepx = null)
        {
            ParagraphProperties pProps = new ParagraphProperties();
            ParagraphStyleId pStyle = new ParagraphStyleId() { Val = string.Empty };
            // When m_istd is beyond the sheet's styles, the style id stays an empty value instead
            // of failing the lookup.
            if (m_istd < sheet.m_styles.Count)
            {
                pStyle.Val = sheet.GetStyleId(m_istd);
            }

            pProps.ParagraphStyleId = pStyle;

            // Run properties of the paragraph mark are appended as a child of the paragraph
            // properties, before any modifier is applied.
            if (paraEndChpx != null)
            {
                RunProperties rProps = paraEndChpx.ParseRunProperties(sheet, document);
                if (rProps != null)
                {
                    pProps.Append(rProps);
                }
            }

            // These containers collect values across all modifiers and are attached only after the
            // loop. A later modifier of the same kind therefore overwrites an earlier one field by
            // field.
            var spacing = new SpacingBetweenLines();
            var indent = new Indentation();
            var parBorders = new ParagraphBorders();
            var numProperty = new NumberingProperties();
            var tabStops = new Tabs();
            foreach (SinglePropertyModifier sprm in m_grpprl)
            {
                switch (sprm.OpCode)
                {
                    case SinglePropertyModifier.OperationCode.sprmPFBiDi:
                        {
                            // A nonzero argument leaves BiDi without a Val, which Open XML reads
                            // as on; only a zero argument writes an explicit false.
                            pProps.BiDi = new BiDi();

                            if (sprm.Arguments[0] == 0)
                            { 
                                pProps.BiDi.Val = OnOffValue.FromBoolean(false);
                            }

                            break;
                        }
                    // The nesting and left-indent modifiers all read one signed 16-bit value and
                    // write indent.Left, so the last one in the list wins.
                    case SinglePropertyModifier.OperationCode.sprmPNest80:
                    case SinglePropertyModifier.OperationCode.sprmPNest:
                    case SinglePropertyModifier.OperationCode.sprmPDxaLeft80:
                    case SinglePropertyModifier.OperationCode.sprmPDxaLeft:
                        {
                            indent.Left = BitConverter.ToInt16(sprm.Arguments, 0).ToString();
                            break;
                        }
                    case SinglePropertyModifier.OperationCode.sprmPDxcLeft:
                        {
                            indent.LeftChars = BitConverter.ToInt16(sprm.Arguments, 0);
                            break;
                        }
                    case SinglePropertyModifier.OperationCode.sprmPDxaLeft180:
                    case SinglePropertyModifier.OperationCode.sprmPDxaLeft1:
                        {
                            // The value is signed. Zero or a positive value goes to FirstLine, and
                            // a negative value is negated into Hanging; for example, -360 becomes
                            // Hanging 360.
                            short line = BitConverter.ToInt16(sprm.Arguments, 0);
                            if (line >= 0)
                            {
                                indent.FirstLine = line.ToString();
                            }
                            else
                            {
                                indent.Hanging = (line * -1).ToString();
                            }
                            break;
                        }
                    case SinglePropertyModifier.OperationCode.sprmPDxcLeft1:
                        {
                            indent.FirstLineChars = BitConverter.ToInt16(sprm.Arguments, 0);
                            break;
                        }
                    case SinglePropertyModifier.OperationCode.sprmPDxaRight80:
                    case SinglePropertyModifier.OperationCode.sprmPDxaRight:
                        {
                            indent.Right = BitConverter.ToInt16(sprm.Arguments, 0).ToString();
                            break;
                        }
                    case SinglePropertyModifier.OperationCode.sprmPDxcRight:
                        {
                            // Arguments longer than two bytes are read as a 32-bit value, and
                            // shorter ones as 16-bit.
                            if (sprm.Arguments.Length > 2)
                            {
                                indent.RightChars = BitConverter.ToInt32(sprm.Arguments, 0);
                            }
                            else
                            {
                                indent.RightChars = BitConverter.ToInt16(sprm.Arguments, 0);
                            }
                            break;
                        }
                    case SinglePropertyModifier.OperationCode.sprmPDyaBefore:
                        {
                            // Spacing before and after are read as unsigned 16-bit values, so they
                            // are never negative.
                            spacing.Before = BitConverter.ToUInt16(sprm.Arguments, 0).ToString();
                            break;
                        }
                    case SinglePropertyModifier.OperationCode.sprmPDyaAfter:
                        {
                            spacing.After = BitConverter.ToUInt16(sprm.Arguments, 0).ToString();
                            break;
                        }
                    case SinglePropertyModifier.OperationCode.sprmPFDyaAfterAuto:
                        {
                            // Only a zero argument writes an explicit false; a nonzero one leaves
                            // the auto-spacing attribute unset.
                            if (sprm.Arguments[0] == 0)
                            {
                                spacing.AfterAutoSpacing = OnOffValue.FromBoolean(false);
                            }
                            break;
                        }
                    case SinglePropertyModifier.OperationCode.sprmPFDyaBeforeAuto:
                        {
                            if (sprm.Arguments[0] == 0)
                            {
                                spacing.BeforeAutoSpacing = OnOffValue.FromBoolean(false);
                            }
                            break;
                        }
                    case SinglePropertyModifier.OperationCode.sprmPDyaLine:
                        {
                            var lineSpacing = new LineSpacingDescriptor(sprm.Arguments);
                            spacing.Line = Math.Abs(lineSpacing.dyaLine).ToString();
                            if (lineSpacing.fMultLinespace)
                            {
                                spacing.LineRule = LineSpacingRuleValues.Auto;
                            }
                            else if (!lineSpacing.fMultLinespace && lineSpacing.dyaLine < 0)
                            {
                                spacing.LineRule = LineSpacingRuleValues.Exact;
                            }
                            else if (!lineSpacing.fMultLinespace && lineSpacing.dyaLine > 0)
                            {
                                spacing.LineRule = LineSpacingRuleValues.AtLeast;
                            }
                            break;
                        }
                    case SinglePropertyModifier.OperationCode.sprmPJc80:
                    case SinglePropertyModifier.OperationCode.sprmPJc:
                        {
                            // Only the first argument byte is passed to GetJustification.
                            pProps.Justification = DocToDocxUtil.GetJustification(sprm.Arguments[0]);
                            break;
                        }
                    case SinglePropertyModifier.OperationCode.sprmPBrcTop80:
                    case SinglePropertyModifier.OperationCode.sprmPBrcTop:
                        {
                            // Each side builds a fresh border element, so a second modifier for
                            // the same side replaces the first. Width and color are set only when
                            // they are non-empty.
                            var width = GetBoderWidth(sprm.Arguments);
                            var color = ColorParser.GetBorderColor(sprm.Arguments);

                            var top = new TopBorder();
                            if (!string.IsNullOrEmpty(width))
                            {
                                // The width string is always a byte formatted in decimal, so this
                                // parse cannot see non-digits.
                                top.Size = uint.Parse(width);
                            }
                            if (!string.IsNullOrEmpty(color))
                            {
                                top.Color = color;
                            }

                            parBorders.TopBorder = top;
                            break;
                        }
                    case SinglePropertyModifier.OperationCode.sprmPBrcLeft80:
                    case SinglePropertyModifier.OperationCode.sprmPBrcLeft:
                        {
                            var width = GetBoderWidth(sprm.Arguments);
                            var color = ColorParser.GetBorderColor(sprm.Arguments);

                            var left = new LeftBorder();
                            if (!string.IsNullOrEmpty(width))
                            {
                                left.Size = uint.Parse(width);
                            }
                            if (!string.IsNullOrEmpty(color))
                            {
                                left.Color = color;
                            }

                            parBorders.LeftBorder = left;
                            break;
                        }
                    case SinglePropertyModifier.OperationCode.sprmPBrcBottom80:
                    case SinglePropertyModifier.OperationCode.sprmPBrcBottom:
                        {
                            var width = GetBoderWidth(sprm.Arguments);
                            var color = ColorParser.GetBorderColor(sprm.Arguments);

                            var bottom = new BottomBorder();
                            if (!string.IsNullOrEmpty(width))
                            {
                                bottom.Size = uint.Parse(width);
                            }
                            if (!string.IsNullOrEmpty(color))
                            {
                                bottom.Color = color;
                            }

                            parBorders.BottomBorder = bottom;
                            break;
                        }
                    case SinglePropertyModifier.OperationCode.sprmPBrcRight80:
                    case SinglePropertyModifier.OperationCode.sprmPBrcRight:
                        {
                            var width = GetBoderWidth(sprm.Arguments);
                            var color = ColorParser.GetBorderColor(sprm.Arguments);

                            var right = new RightBorder();
                            if (!string.IsNullOrEmpty(width))
                            {
                                right.Size = uint.Parse(width);
                            }
                            if (!string.IsNullOrEmpty(color))
                            {
                                right.Color = color;
                            }

                            parBorders.RightBorder = right;
                            break;
                        }
                    case SinglePropertyModifier.OperationCode.sprmPShd80:
                    case SinglePropertyModifier.OperationCode.sprmPShd:
                        {
                            // A nonzero cvBack or cvFore goes through ColorParser. A zero falls
                            // back to the icoBack or icoFore value written as a decimal string.
                            // ipat is cast straight to ShadingPatternValues.
                            var spd = new ShadingProperty(sprm.Arguments);

                            var shading = new Shading();
                            if (spd.cvBack != 0)
                            {
                                shading.Fill = ColorParser.GetColor((int)spd.cvBack, false);
                            }
                            else
                            {
                                shading.Fill = spd.icoBack.ToString();
                            }
                            if (spd.cvFore != 0)
                            {
                                shading.Color = ColorParser.GetColor((int)spd.cvFore, false);
                            }
                            else
                            {
                                shading.Color = spd.icoFore.ToString();
                            }
                            shading.Val = (ShadingPatternValues)spd.ipat;
                            if (shading.HasAttributes)
                            {
                                pProps.Shading = shading;
                            }

                            break;
                        }
                    case SinglePropertyModifier.OperationCode.sprmPFPageBreakBefore:
                        {                           
                            // Same pattern as BiDi: only a zero argument writes an explicit false.
                            pProps.PageBreakBefore = new PageBreakBefore();
                            if (sprm.Arguments[0] == 0)
                            { 
                                pProps.PageBreakBefore.Val = OnOffValue.FromBoolean(false);
                            }

                            break;
                        }
                    case SinglePropertyModifier.OperationCode.sprmPIlvl:
                        {
                            // The level and the numbering id land in one NumberingProperties
                            // element, which is attached after the loop if either one was seen.
                            numProperty.NumberingLevelReference = new NumberingLevelReference();
                            numProperty.NumberingLevelReference.Val = sprm.Arguments[0];
                            break;
                        }
                    case SinglePropertyModifier.OperationCode.sprmPIlfo:
                        {
                            // The list-format index is used directly as the numbering id.
                            var numId = BitConverter.ToUInt16(sprm.Arguments, 0);
                            numProperty.NumberingId = new NumberingId();
                            numProperty.NumberingId.Val = numId;
                            break;
                        }
                    case SinglePropertyModifier.OperationCode.sprmPChgTabsPapx:
                        {
                            // The arguments hold a delete count, that many 2-byte positions to
                            // delete, an add count, that many 2-byte positions, and then that many
                            // 1-byte descriptors. For example, delCount 1 and addCount 2 give
                            // addCountIdx 3, positions at 4 and 6, descriptors at 8 and 9, and an
                            // expected length of 4 + 2*3 = 10. The delete positions are skipped
                            // and only added stops are emitted.
                            byte delCount = sprm.Arguments[0];
                            int addCountIdx = 1 + delCount * 2;
                            byte addCount = sprm.Arguments[addCountIdx];
                            int posStartIdx = addCountIdx + 1;
                            int posTab = posStartIdx + addCount * 2;
                            // 3 is size of byte and short
                            if (sprm.Arguments.Length != posStartIdx + addCount * 3)
                            {
                                ErrorHandler.ReportError(new CorruptedDataException("Parsed tab stop data",
                                    new IndexOutOfRangeException(string.Format(
                                        "sprm.Arguments.Length != posStartIdx + count * 3; {0} != {1} + {2} * 3",
                                        sprm.Arguments.Length, posStartIdx, addCount))));
                                // On a length mismatch, the error is reported and no tab stops
                                // from this modifier are added. Parsing carries on with the next
                                // modifier.
                                break;
                            }
                            var tabs = new TabStop[addCount];
                            for (int i = 0; i != addCount; i++)
                            {
                                var pos = BitConverter.ToInt16(sprm.Arguments, 2 * i + posStartIdx);
                                var val = sprm.Arguments[posTab + i];
                                // The low three bits give the alignment and the next three give
                                // the leader. For example, 0x0A gives alignment 2 (Right) and
                                // leader 1 (Dot).
                                var tblVal = val & 0x7;
                                var tabLeader = (val >> 3) & 0x7;

                                var tabalignment = ExtractTabAlignmentValue(tblVal);
                                var tabLeadingChar = ExtractTabLeader(tabLeader);
                                tabs[i] = new TabStop();
                                tabs[i].Position = pos;
                                tabs[i].Val = tabalignment;
                                tabs[i].Leader = tabLeadingChar;
                                tabStops.AppendChild(tabs[i]);
                            }
                            break;
                        }
                }
            }

            // Section properties are parsed only when a section record is passed in.
            if (sepx != null)
            {
                pProps.SectionProperties = sepx.ParseSectionProperties();
            }

            // Each collected container is attached only when it has content, so an empty spacing,
            // indentation, border, numbering or tab element is never emitted.
            if (spacing.HasAttributes)
            {
                pProps.SpacingBetweenLines = spacing;
            }

            if (indent.HasAttributes)
            {
                pProps.Indentation = indent;
            }

            if (parBorders.HasChildren)
            {
                pProps.ParagraphBorders = parBorders;
            }

            if (numProperty.HasChildren)
            {
                pProps.NumberingProperties = numProperty;
            }

            if (tabStops.HasChildren)
            {
                pProps.Tabs = tabStops;
            }

            return pProps;

        }

        /// <summary>
        /// Extract Leader type
        /// </summary>
        private static TabStopLeaderCharValues ExtractTabLeader(int tabLeaderBinary)
        {
            // Leader codes 1 to 5 map to Dot, Hyphen, Underscore, Heavy and MiddleDot. Code 0 and
            // codes 6 and 7 from the three-bit field stay None.
            TabStopLeaderCharValues tabLeadingChar = TabStopLeaderCharValues.None;
            switch (tabLeaderBinary)
            {
                case 0x01:
                    tabLeadingChar = TabStopLeaderCharValues.Dot;
                    break;
                case 0x02:
                    tabLeadingChar = TabStopLeaderCharValues.Hyphen;
                    break;
                case 0x03:
                    tabLeadingChar = TabStopLeaderCharValues.Underscore;
                    break;
                case 0x04:
                    tabLeadingChar = TabStopLeaderCharValues.Heavy;
                    break;
                case 0x05:
                    tabLeadingChar = TabStopLeaderCharValues.MiddleDot;
                    break;
            }
            return tabLeadingChar;
        }
        /// <summary>
        /// Extract tab alignment value
        /// </summary>
        private static TabStopValues ExtractTabAlignmentValue(int tabValBinary)
        {
            // Codes 1 and 2 map to Center and Right. Every other value, including 3 to 7 from the
            // three-bit field, falls back to Left.
            var tblValue = TabStopValues.Left;
            switch (tabValBinary)
            {
                case 0x01:
                    tblValue = TabStopValues.Center;
                    break;
                case 0x02:
                    tblValue = TabStopValues.Right;
                    break;
            }

            return tblValue;
        }
    }
}
