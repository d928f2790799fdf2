/*
 * Builds a FontInfo for a font-setting text command by parsing the font name and size and looking
 * the name up in the current font resources, from which it takes the id, encoding, subtype,
 * ToUnicode reference and CID system name. Commands that fail to parse and names not found fall
 * back to the default font. Space width bounds then come from fixed per-font tables, picked
 * through the caller's grouping of font ids under font names and the settings' font mapping.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

namespace RallaRen {
    internal class FontProcessor {
        private PDFDocument m_doc;
        private DictionaryObject m_fontResources;

        public FontProcessor(PDFDocument _doc, DictionaryObject _fontResources) {
            m_doc = _doc;
            m_fontResources = _fontResources;
        }

        /// <summary>
        /// parse font
        /// </summary>
        public FontInfo Process(string textCommand, Dictionary<string, List<string>> fontInfoList) {

            // ParseTf fills FontSize through a ref to the field, so the parsed size stays even
            // when the name is not found.
            FontInfo fontInfo = new FontInfo();
            string fname = "";
            if (StringUtils.ParseTf(textCommand, ref fname, ref fontInfo.FontSize)) {
                PDFObject fontDict = m_fontResources.GetValue(fname);

                //when there is no font definition 
                if (fontDict != null) {
                    // An indirect font gets an id from its object and generation numbers, and its
                    // encoding and type come from the document; the dictionary supplies them below
                    // only when these calls leave them null.
                    if (fontDict is IndirectRef) {
                        IndirectRef fontRef = (IndirectRef)m_fontResources.GetValue(fname);
                        fontInfo.FontId = PDFFont.GenerateKey(fontRef.ObjNo, fontRef.GenerationNo);
                        fontDict = m_doc.GetPdfObject(fontRef);
                        fontInfo.FontEncoding = m_doc.GetFontEncoding(fontRef);
                        fontInfo.FontType = m_doc.GetFontType(fontRef);
                    } else if (fontDict.ObjType == PDFObject.ObjectType.Dictionary) {
                        // A direct font dictionary has no object number, so its resource name is
                        // the id.
                        fontInfo.FontId = fname; 
                    }
                    // An indirect font that does not resolve to a dictionary keeps its id,
                    // encoding and type but gets no ToUnicode or CID name.
                    if (fontDict != null && fontDict.ObjType == PDFObject.ObjectType.Dictionary) {
                        DictionaryObject FontDictionary = (DictionaryObject)fontDict;

                        if (fontInfo.FontEncoding == null)
                            fontInfo.FontEncoding = FontDictionary.GetValue("Encoding");
                        if (fontInfo.FontType == null)
                            fontInfo.FontType = (NameObject)FontDictionary.GetValue("Subtype");

                        var obj = ((DictionaryObject)fontDict).GetValue("ToUnicode");
                        // Only an indirect ToUnicode is stored; any other kind leaves ToUnicodeRef
                        // unset.
                        if (obj is NameObject) {
                            fontInfo.ToUnicodeRef = null;
                        }
                        if (obj is IndirectRef) {
                            fontInfo.ToUnicodeRef = (IndirectRef)obj;
                        }

                        //obtain CIDFontName
                        var arrayObj = (ArrayObject)m_doc.GetPdfObject(FontDictionary.GetValue("DescendantFonts"));
                        // Only the first descendant font is read, and only when DescendantFonts
                        // resolves to a non-empty array.
                        if (arrayObj != null && arrayObj.Count > 0) {
                            //This array always contains exactly one element, 
                            //though that may change in future versions of PDF.
                            var fontDicObj = (DictionaryObject)m_doc.GetPdfObject(arrayObj[0]);
                            var cidSystemInfoObj = (DictionaryObject)m_doc.GetPdfObject(fontDicObj.GetValue("CIDSystemInfo"));
                            if (cidSystemInfoObj != null) {
                                string registry = string.Empty, ordering = string.Empty;
                                int supplement = 0;
                                if (cidSystemInfoObj.GetValue("Registry") is StringObject) {
                                    registry = ((StringObject)cidSystemInfoObj.GetValue("Registry")).value;
                                }
                                if (cidSystemInfoObj.GetValue("Ordering") is StringObject) {
                                    ordering = ((StringObject)cidSystemInfoObj.GetValue("Ordering")).value;
                                }
                                if (cidSystemInfoObj.GetValue("Supplement") is NumericObject) {
                                    supplement = Convert.ToInt32(((NumericObject)cidSystemInfoObj.GetValue("Supplement")).Val);
                                }
                                // Missing or mistyped entries keep their defaults: Registry Adobe,
                                // Ordering Japan1, Supplement 6 gives "Adobe-Japan1-6", and an
                                // empty dictionary gives "--0".
                                fontInfo.CIDFontName = string.Format("{0}-{1}-{2}", registry, ordering, supplement);
                            }
                        }
                    }//end of  fontDict != null
                } else {                    
                    // A name absent from the resources gets the default font id but keeps the
                    // parsed size.
                    fontInfo.FontId = PDFFont.DefaultFont.Name;
                }
            } else {
                // An unparsable command takes both id and size from the default font, the size
                // scaled by the layout default adjustment.
                fontInfo.FontId = PDFFont.DefaultFont.Name;
                fontInfo.FontSize = PDFFont.DefaultFont.Size * RallaRen.LayoutEngine.LayoutInfo.DefaultFontSizeAdjust;
            }
            var min = 0.0; var max = 0.0;
            // Each key is a font name listing the ids grouped under it; the first key in
            // enumeration order whose list holds this id decides the widths, and the loop stops
            // there.
            foreach(var key in fontInfoList.Keys) {
                if(fontInfoList[key].Contains(fontInfo.FontId)) {
                    // A mapping for the key substitutes its replacement font's widths, scaled by
                    // the mapping's size adjustment and horizontal scale.
                    var f = RallaRen.DocumentConversion.Settings.Default.FontMapping.Find(key, false, false);
                    if(f != null) {
                        min = GetSpaceMinWidth(f.Replacement);
                        max = GetSpaceMaxWidth(f.Replacement);
                        min *= f.SizeAdjust;
                        min *= f.ScaleX;
                        max *= f.SizeAdjust;
                        max *= f.ScaleX;
                        break;
                    }
                    // Without a mapping the key's own widths are scaled by the layout defaults,
                    // e.g. "Arial" gives 0.1385 times both default factors.
                    min = GetSpaceMinWidth(key);
                    max = GetSpaceMaxWidth(key);
                    min *= RallaRen.LayoutEngine.LayoutInfo.DefaultFontSizeAdjust;
                    min *= RallaRen.LayoutEngine.LayoutInfo.DefaultFontScale;
                    max *= RallaRen.LayoutEngine.LayoutInfo.DefaultFontSizeAdjust;
                    max *= RallaRen.LayoutEngine.LayoutInfo.DefaultFontScale;
                    break;
                }
            }
            // No matching key, or any zero factor, leaves a bound at zero, and then the unscaled
            // default widths 0.1385 and 0.273 are used.
            if(min == 0 || max == 0) {
                min = GetSpaceMinWidth("default");
                max = GetSpaceMaxWidth("default"); 
            }
            fontInfo.SpaceMinSize = min;
            fontInfo.SpaceMaxSize = max;
            return fontInfo;
        }

        /// <summary>
        /// calculate space width by detaulttestspace
        /// </summary>
        public static double GetSpaceMinWidth(string fontName) {
            // Names match exactly, case included; any unlisted name, "default" too, gets the Arial
            // value, e.g. "Courier New" gives 0.1495 and "Helvetica" 0.1385.
            switch (fontName) {
                case "Arial":
                    return 13.85 / 100;
                case "Arial Black":
                    return 16.05 / 100;
                case "Comic Sans MS":
                    return 12.75 / 100;
                case "Courier New":
                    return 14.95 / 100;
                case "Georgia":
                    return 12.55 / 100;
                case "Lucida Grande":
                    return 13.75 / 100;
                case "Lucid Grande Unicode":
                    return 13.75 / 100;
                case "Times New Roman":
                    return 11.05 / 100;
                case "Trebuchet MS":
                    return 13.35 / 100;
                case "Verdana":
                    return 15.05 / 100;
                default:
                    return 13.85 / 100;
            }
        }
        /// <summary>
        /// calculate space width by detaulttestspace
        /// </summary>
        public static double GetSpaceMaxWidth(string fontName) {
            // Matched the same way as the lower bound, with Arial's 0.273 for unlisted names;
            // "Courier New" spans 0.1495 to 0.592.
            switch (fontName) {
                case "Arial":
                    return 27.3 / 100;
                case "Arial Black":
                    return 35.1 / 100;
                case "Comic Sans MS":
                    return 30.1 / 100;
                case "Courier New":
                    return 59.2 / 100;
                case "Georgia":
                    return 22.8 / 100;
                case "Lucida Grande":
                    return 30.6 / 100;
                case "Lucid Grande Unicode":
                    return 30.6 / 100;
                case "Times New Roman":
                    return 25.1 / 100;
                case "Trebuchet MS":
                    return 30.1 / 100;
                case "Verdana":
                    return 35.1 / 100;
                default:
                    return 27.3 / 100;
            }
        }

        /// <summary>
        /// Font names in later commands resolve against the Font entry of the new resources.
        /// </summary>
        public void SetResources(PDFResources newResources) {
            m_fontResources = newResources.GetResource("Font");
        }
    }
}
