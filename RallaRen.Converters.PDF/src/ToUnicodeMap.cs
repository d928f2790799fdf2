/*
 * Builds a table from character codes to Unicode hex strings, either from a tab-separated
 * predefined table with a chosen column or from a ToUnicode CMap's text, read from a PDF stream or
 * a reader. Every entry goes through AddToParsedTable, which lets later entries replace earlier
 * ones and, when NeedToGenerateReversedTable is set before parsing, also fills an inverse table
 * from value to code. NumberOfHexDigits tells callers how many hex digits make one source code.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;

namespace RallaRen
{
	internal class ToUnicodeMap
	{
		private Hashtable m_parsedTable = new Hashtable();

		private Hashtable m_parsedInverseTable = new Hashtable();

		/// <summary>
		/// Defaults to two hex digits, one byte per code, when no codespace range is found.
		/// </summary>
		private int m_numberOfHexDigits = 2;

		/// <summary>
		/// Only the predefined-table constructor sets this before parsing, so maps built from CMaps
		/// get no inverse entries during construction.
		/// </summary>
		private bool m_needToGenerateReversedTable;

		public Hashtable ParsedTable
		{
			get
			{
				return m_parsedTable;
			}
		}

		public bool NeedToGenerateReversedTable
		{
			get
			{
				return m_needToGenerateReversedTable;
			}
			set
			{
				m_needToGenerateReversedTable = value;
			}
		}

		public Hashtable ParsedInversedTable
		{
			get
			{
				return m_parsedInverseTable;
			}
		}

		public int NumberOfHexDigits
		{
			get
			{
				return m_numberOfHexDigits;
			}
		}

		public ToUnicodeMap()
		{
		}

		public ToUnicodeMap(TextReader predefinedMap, string fontEncoding, bool needTogenerateReverseTable = false)
		{
			NeedToGenerateReversedTable = needTogenerateReverseTable;
			string line;
			int column = 0;
			while ((line = predefinedMap.ReadLine()) != null)
			{
				// Header lines pick the column: one mentioning "Column" and the encoding name
				// without its last three characters gives the column number from its first run of
				// digits.
				if (line.StartsWith("#") || line.StartsWith("CID"))
				{
					if (line.Contains("Column") && line.Contains(fontEncoding.Substring(0, fontEncoding.Length - 3)))
					{
						column = int.Parse(Regex.Match(line, "\\d+").Value);
					}
					continue;
				}
				string[] fields = line.Split('\t');
				if (fields.Length >= column)
				{
					int key = Convert.ToInt32(fields[0]);
					// Column numbers are one-based, so column 2 reads fields[1].
					string entry = fields[column - 1].Trim();
					// "*" marks a code with no mapping in this column.
					if (!(entry == "*"))
					{
						int commaIndex = entry.IndexOf(',');
						// For a "first,second" entry the second part is added first and the first
						// part then overwrites it, so the table keeps the first part while the
						// inverse table also maps the second part back to the code.
						if (commaIndex >= 0)
						{
							AddToParsedTable(key, entry.Substring(commaIndex + 1).TrimStart().TrimEnd());
						}
						AddToParsedTable(key, (commaIndex >= 0) ? entry.Substring(0, commaIndex).TrimEnd() : entry);
					}
				}
			}
			// Entries from a predefined table are treated as two-byte codes.
			m_numberOfHexDigits = 4;
		}

		public ToUnicodeMap(IndirectRef toUnicodeRef, PDFDocument pdfDocument)
		{
			StreamObject streamObject = (StreamObject)pdfDocument.GetPdfObject(toUnicodeRef);
			int streamLength = pdfDocument.GetStreamLength(streamObject);
			byte[] data = PDFDecompressor.DecompressObject(streamObject, streamLength);
			// The decompressed CMap is parsed as text, its operators and hex strings located by
			// string search.
			string streamContent = System.Text.Encoding.UTF8.GetString(data);
			StreamToUnicodeMap(streamContent);
		}

		public ToUnicodeMap(TextReader predefinedMap)
		{
			StreamToUnicodeMap(predefinedMap.ReadToEnd());
		}

		private void StreamToUnicodeMap(string StreamContent)
		{
			int codespaceStart = StreamContent.IndexOf("begincodespacerange");
			if (codespaceStart != -1)
			{
				int rangeOpen = StreamContent.IndexOf('<', codespaceStart + "begincodespacerange".Length);
				int rangeClose = StreamContent.IndexOf('>', codespaceStart + "begincodespacerange".Length);
				// The width counts the characters between the first '<' and '>' after the keyword,
				// so "<0000> <FFFF>" gives 4.
				m_numberOfHexDigits = rangeClose - rangeOpen - 1;
			}
			for (int i = 0; i < StreamContent.Length; i++)
			{
				// The scan goes character by character and enters a section when its keyword
				// starts at the current position, so each bfchar and bfrange section in the stream
				// is handled.
				if (i + "beginbfchar".Length < StreamContent.Length && StreamContent.Substring(i, "beginbfchar".Length) == "beginbfchar")
				{
					i += "beginbfchar".Length;
					while (StreamContent.Substring(i, "endbfchar".Length) != "endbfchar")
					{
						int key = 0;
						string @value = null;
						StringUtils.SkipWhitespaces(StreamContent, ref i);
						int entryStart = i;
						if (StreamContent[i] == '<')
						{
							i++;
							int keyEnd = i;
							StringUtils.SkipToHexaStringEnd(StreamContent, ref keyEnd);
							try
							{
								// If the key does not parse as hex, i moves to just before the
								// end, so no later sections are read.
								key = int.Parse(StreamContent.Substring(i, keyEnd - i), System.Globalization.NumberStyles.HexNumber);
							}
							catch
							{
								i = StreamContent.Length - "endbfchar".Length;
								Logger.Warn("Invalid mapping between beginbfchar and endbfchar in cmap");
								break;
							}
							//after skip-hexa the pointer is at '>' position
							i = keyEnd;
							i++;
						}
						StringUtils.SkipWhitespaces(StreamContent, ref i);
						if (StreamContent[i] == '<')
						{
							i++;
							int valueEnd = i;
							StringUtils.SkipToHexaStringEnd(StreamContent, ref valueEnd);
							// Values keep their original hex text, so <0041> stays "0041".
							@value = StreamContent.Substring(i, valueEnd - i);
							i = valueEnd;
							i++;
						}
						//Wrong stream content section can cause a infinite loop. This way break the loop and don't add partially parsed map.
						if (i == entryStart)
						{
							break;
						}
						AddToParsedTable(key, @value);
						StringUtils.SkipWhitespaces(StreamContent, ref i);
					}
				}
				if (i + "beginbfrange".Length < StreamContent.Length && StreamContent.Substring(i, "beginbfrange".Length) == "beginbfrange")
				{
					i += "beginbfrange".Length;
					StreamContent.IndexOf("endbfrange", i);
					while (StreamContent.Substring(i, "endbfrange".Length) != "endbfrange")
					{
						int rangeStart = i;
						string srcLowHex = null;
						string srcHighHex = null;
						System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
						StringUtils.SkipWhitespaces(StreamContent, ref i);
						if (StreamContent[i] == '<')
						{
							i++;
							int srcLowEnd = i;
							StringUtils.SkipToHexaStringEnd(StreamContent, ref srcLowEnd);
							srcLowHex = StreamContent.Substring(i, srcLowEnd - i);
							i = srcLowEnd;
							i++;
						}
						StringUtils.SkipWhitespaces(StreamContent, ref i);
						if (StreamContent[i] == '<')
						{
							i++;
							int srcHighEnd = i;
							StringUtils.SkipToHexaStringEnd(StreamContent, ref srcHighEnd);
							srcHighHex = StreamContent.Substring(i, srcHighEnd - i);
							i = srcHighEnd;
							i++;
						}
						StringUtils.SkipWhitespaces(StreamContent, ref i);
						if (StreamContent[i] == '[')
						{
							i++;
							int arrayEnd = i;
							StringUtils.SkipToArrayEnd(StreamContent, ref arrayEnd);
							string content = StreamContent.Substring(i, arrayEnd - i);
							list = ExtractDestStringList(content);
							i = arrayEnd;
							i++;
						}
						else if (StreamContent[i] == '<')
						{
							i++;
							int destEnd = i;
							StringUtils.SkipToHexaStringEnd(StreamContent, ref destEnd);
							list.Add(StreamContent.Substring(i, destEnd - i));
							i = destEnd;
							i++;
						}
						//Wrong stream content section can cause a infinite loop. This way break the loop and don't add partially parsed map.
						if (i == rangeStart)
						{
							break;
						}
						StringUtils.SkipWhitespaces(StreamContent, ref i);
						try
						{
							// A malformed bound is caught below, and only this range is skipped.
							int srcLow = int.Parse(srcLowHex, System.Globalization.NumberStyles.HexNumber);
							int srcHigh = int.Parse(srcHighHex, System.Globalization.NumberStyles.HexNumber);
							if (list.Count == 1)
							{
								// A single destination is incremented per code: <0020> <0022>
								// <0041> maps 0x20, 0x21 and 0x22 to "41", "42" and "43",
								// lowercase and without leading zeros, unlike bfchar values.
								long destLow = long.Parse(list[0], System.Globalization.NumberStyles.HexNumber);
								for (int j = 0; j <= srcHigh - srcLow; j++)
								{
									int key2 = srcLow + j;
									string destValue = Convert.ToString(j + destLow, 16);
									AddToParsedTable(key2, destValue);
								}
							}
							else
							{
								for (int k = 0; k <= srcHigh - srcLow; k++)
								{
									// With an array of destinations, codes beyond its length are
									// left unmapped.
									if (k < list.Count)
									{
										int key3 = srcLow + k;
										AddToParsedTable(key3, list[k]);
									}
								}
							}
						}
						catch
						{
							Logger.Warn("invalid mapping between beginbfrange and endbfrange in cmap");
						}
					}
				}
			}
		}

		private void AddToParsedTable(int key, string value)
		{
			// A repeated key replaces the old value; the old value's inverse entry is not removed.
			if (m_parsedTable.ContainsKey(key))
			{
				m_parsedTable[key] = value;
				if (NeedToGenerateReversedTable)
				{
					// In the inverse table the last code added for a value wins.
					m_parsedInverseTable[value] = key;
				}
			}
			else
			{
				m_parsedTable.Add(key, value);
				if (NeedToGenerateReversedTable)
				{
					m_parsedInverseTable[value] = key;
				}
			}
		}

		/// <summary>
		/// Splits the body of a bfrange destination array into its hex strings, dropping the angle
		/// brackets.
		/// </summary>
		private System.Collections.Generic.List<string> ExtractDestStringList(string content)
		{
			System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
			int i = 0;
			while (i < content.Length)
			{
				if (content[i] == '<')
				{
					i++;
					int hexEnd = i;
					StringUtils.SkipToHexaStringEnd(content, ref hexEnd);
					string item = content.Substring(i, hexEnd - i);
					i = hexEnd;
					i++;
					list.Add(item);
				}
				StringUtils.SkipWhitespaces(content, ref i);
			}
			return list;
		}
	}
}
