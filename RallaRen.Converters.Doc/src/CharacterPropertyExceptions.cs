/*
 * Converts a character property exception's list of single property modifiers into an OpenXml
 * RunProperties element. ParseRunProperties makes two passes over the list. The first pass finds
 * the style-index modifier and records the matching style description. The second pass maps each
 * supported modifier to a run element. Toggle properties go through SetPropertyFromSprm, which
 * reads that style's own modifiers to resolve toggle values. Font names from the three font-slot
 * modifiers are gathered into one RunFonts element.
 */
using System;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace RallaRen
{
	internal class CharacterPropertyExceptions : PropertyExceptions
	{
		/// <summary>
		/// Declare Constants (conversion ratios).
		/// </summary>
		public static readonly float HALFPOINTS_TO_PX	= 2 / 3f;
		
		/// <summary>
		/// No arguments constructor - required for CopyFrom operator
		/// </summary>
		public CharacterPropertyExceptions()
		{
		}

		public CharacterPropertyExceptions(byte[] bytes)
			: base(bytes)
		{
		}

		/// <summary>
		/// Parses run properties of OpenXml from CHPX object
		/// </summary>
		/// <param name="sheet"></param>
		/// <param name="document"></param>
		/// <returns></returns>
		public RunProperties ParseRunProperties(StyleSheet sheet, WordDocument document)
		{
			RunProperties run = new RunProperties();
			RunFonts runFont = new RunFonts();
			StyleSheetDescription currentStyle = null;

			// The style is found before the main pass so that toggle modifiers placed before the
			// style modifier in the list still resolve against it; the loop stops at the first
			// style modifier.
			foreach (SinglePropertyModifier sprm in this.m_grpprl)
			{
				if (sprm.OpCode == SinglePropertyModifier.OperationCode.sprmCIstd)
				{
					UInt16 istd = BitConverter.ToUInt16(sprm.Arguments, 0);
					run.RunStyle = new RunStyle();
					if (sheet.m_styles.Count > istd)
						run.RunStyle.Val = sheet.GetStyleId(istd);
					// An out-of-range style index leaves RunStyle without a Val and currentStyle
					// null, so toggles using 0x80 then resolve to false.
					if (istd >= sheet.m_styles.Count)
						break;
					currentStyle = sheet.m_styles[istd];
					break;
				}
			}

			foreach (SinglePropertyModifier sprm in this.m_grpprl)
			{
				switch (sprm.OpCode)
				{
					// This rebuilds RunStyle from the same argument; a second style modifier later
					// in the list would replace it, while currentStyle keeps the first one.
					case SinglePropertyModifier.OperationCode.sprmCIstd:
						{
							UInt16 istd = BitConverter.ToUInt16(sprm.Arguments, 0);
							run.RunStyle = new RunStyle();
							if (sheet.m_styles.Count > istd)
								run.RunStyle.Val = sheet.GetStyleId(istd);
							break;
						}
					case SinglePropertyModifier.OperationCode.sprmCFBold:
						{
							run.Bold = new Bold();
							SetPropertyFromSprm(run.Bold, sprm, currentStyle);
							break;
						}
					case SinglePropertyModifier.OperationCode.sprmCFItalic:
						{
							run.Italic = new Italic();
							SetPropertyFromSprm(run.Italic, sprm, currentStyle);
							break;
						}
					case SinglePropertyModifier.OperationCode.sprmCKul:
						{
							UnderlineTypeSwitch ul = new UnderlineTypeSwitch();
							// Only the first argument byte is read; Hidden, None and unlisted
							// codes map to None, so no Underline element is added for them.
							UnderlineValues uVals = ul.ToOpenXmlValue((UnderlineValuesWord97)sprm.Arguments[0]);
							if (uVals != UnderlineValues.None)
							{
								run.Underline = new Underline() { Val = uVals };
							}							
							break;
						}
					case SinglePropertyModifier.OperationCode.sprmCFStrike:
						{
							run.Strike = new Strike();
							SetPropertyFromSprm(run.Strike, sprm, currentStyle);
							break;
						}
					case SinglePropertyModifier.OperationCode.sprmCFVanish:
						{
							run.Vanish = new Vanish();
							SetPropertyFromSprm(run.Vanish, sprm, currentStyle);
							break;
						}
					case SinglePropertyModifier.OperationCode.sprmCHps:
						{
							run.FontSize = new FontSize();
							// Only the first argument byte becomes the size, written in decimal,
							// so a byte of 24 gives "24".
							run.FontSize.Val = sprm.Arguments[0].ToString();
							break;
						}
					case SinglePropertyModifier.OperationCode.sprmCCv:
						{
							run.Color = new Color();
							// The first three argument bytes each become two lowercase hex digits
							// in order, so 255, 0, 16 gives "ff0010".
							string hexColor = string.Format("{0:x2}", sprm.Arguments[0]);
							hexColor += string.Format("{0:x2}", sprm.Arguments[1]);
							hexColor += string.Format("{0:x2}", sprm.Arguments[2]);
							run.Color.Val = hexColor;
							break;
						}
					case SinglePropertyModifier.OperationCode.sprmCRgFtc0:
						{
							UInt16 ftc = BitConverter.ToUInt16(sprm.Arguments, 0);
							// An index beyond the font table is skipped silently and leaves this
							// font slot unset.
							if (ftc < document.FontTable.Count)
							{
								Font font = document.FontTable[ftc];
								runFont.Ascii = font.Name;
							}
							break;
						}
					case SinglePropertyModifier.OperationCode.sprmCRgFtc1:
						{
							UInt16 ftc = BitConverter.ToUInt16(sprm.Arguments, 0);
							if (ftc < document.FontTable.Count)
							{
								Font font = document.FontTable[ftc];
								runFont.EastAsia = font.Name;
							}
							break;
						}
					case SinglePropertyModifier.OperationCode.sprmCRgFtc2:
						{
							UInt16 ftc = BitConverter.ToUInt16(sprm.Arguments, 0);
							if (ftc < document.FontTable.Count)
							{
								Font font = document.FontTable[ftc];
								runFont.HighAnsi = font.Name;
							}
							break;
						}
				}
			}

			// RunFonts is attached only when at least one of the Ascii, EastAsia or HighAnsi slots
			// was filled.
			if (runFont.HasAttributes)
			{
				run.RunFonts = runFont;
			}
			return run;
		}

		/// <summary>
		/// Looks for the first modifier in the style's chpx with the same opcode; if its first
		/// argument is nonzero, the style default is true. The run modifier's first byte then gives
		/// the result: 0 sets false, 0x80 copies the style value, 0x81 negates it, and any other
		/// byte leaves Val unset. For example, a style bold argument of 1 with a run argument of
		/// 0x81 gives false.
		/// </summary>
		private void SetPropertyFromSprm(OnOffType onOffType, SinglePropertyModifier sprm, StyleSheetDescription style)
		{
			SinglePropertyModifier styleSprm = null;
			if (style != null && style.m_chpx != null)
			{
				foreach (SinglePropertyModifier styleChpxSprm in style.m_chpx.m_grpprl)
				{
					if (styleChpxSprm.OpCode == sprm.OpCode)
					{
						styleSprm = styleChpxSprm;
						break;
					}
				}
			}

			// Get Style val
			bool defaultValueBasedOnStyle = false;
			if (styleSprm != null && styleSprm.Arguments.Length > 0)
			{
				defaultValueBasedOnStyle = (styleSprm.Arguments[0] != 0);
			}

			if (sprm != null)
			{
				if (sprm.Arguments.Length == 0)
					return; //ToogleOn in Sprm CFVanish is Sprm without Args, hence returning
				//fToggle is 0x00: The property is set to false.
				if (sprm.Arguments[0] == 0)
				{
					onOffType.Val = false;
				}
				//fToggle is 0x80: the value of the property is taken from the style of the text.
				else if (sprm.Arguments[0] == 0x80)
				{
					onOffType.Val = defaultValueBasedOnStyle;
				}
				//0x81: The opposite of the value that is found in the style of the text is set.
				else if (sprm.Arguments[0] == 0x81)
				{
					onOffType.Val = !(defaultValueBasedOnStyle);
				}
			}
		}
	}
}
