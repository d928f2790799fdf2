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

		private int m_numberOfHexDigits = 2;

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
			string text;
			int num = 0;
			while ((text = predefinedMap.ReadLine()) != null)
			{
				if (text.StartsWith("#") || text.StartsWith("CID"))
				{
					if (text.Contains("Column") && text.Contains(fontEncoding.Substring(0, fontEncoding.Length - 3)))
					{
						num = int.Parse(Regex.Match(text, "\\d+").Value);
					}
					continue;
				}
				string[] array = text.Split('\t');
				if (array.Length >= num)
				{
					int key = Convert.ToInt32(array[0]);
					string text2 = array[num - 1].Trim();
					if (!(text2 == "*"))
					{
						int num2 = text2.IndexOf(',');
						if (num2 >= 0)
						{
							AddToParsedTable(key, text2.Substring(num2 + 1).TrimStart().TrimEnd());
						}
						AddToParsedTable(key, (num2 >= 0) ? text2.Substring(0, num2).TrimEnd() : text2);
					}
				}
			}
			m_numberOfHexDigits = 4;
		}

		public ToUnicodeMap(IndirectRef toUnicodeRef, PDFDocument pdfDocument)
		{
			StreamObject streamObject = (StreamObject)pdfDocument.GetPdfObject(toUnicodeRef);
			int streamLength = pdfDocument.GetStreamLength(streamObject);
			byte[] data = PDFDecompressor.DecompressObject(streamObject, streamLength);
			string streamContent = System.Text.Encoding.UTF8.GetString(data);
			StreamToUnicodeMap(streamContent);
		}

		public ToUnicodeMap(TextReader predefinedMap)
		{
			StreamToUnicodeMap(predefinedMap.ReadToEnd());
		}

		private void StreamToUnicodeMap(string StreamContent)
		{
			int num = StreamContent.IndexOf("begincodespacerange");
			if (num != -1)
			{
				int num2 = StreamContent.IndexOf('<', num + "begincodespacerange".Length);
				int num3 = StreamContent.IndexOf('>', num + "begincodespacerange".Length);
				m_numberOfHexDigits = num3 - num2 - 1;
			}
			for (int i = 0; i < StreamContent.Length; i++)
			{
				if (i + "beginbfchar".Length < StreamContent.Length && StreamContent.Substring(i, "beginbfchar".Length) == "beginbfchar")
				{
					i += "beginbfchar".Length;
					while (StreamContent.Substring(i, "endbfchar".Length) != "endbfchar")
					{
						int key = 0;
						string @value = null;
						StringUtils.SkipWhitespaces(StreamContent, ref i);
						int num13 = i;
						if (StreamContent[i] == '<')
						{
							i++;
							int num4 = i;
							StringUtils.SkipToHexaStringEnd(StreamContent, ref num4);
							try
							{
								key = int.Parse(StreamContent.Substring(i, num4 - i), System.Globalization.NumberStyles.HexNumber);
							}
							catch
							{
								i = StreamContent.Length - "endbfchar".Length;
								Logger.Warn("Invalid mapping between beginbfchar and endbfchar in cmap");
								break;
							}
							//after skip-hexa the pointer is at '>' position
							i = num4;
							i++;
						}
						StringUtils.SkipWhitespaces(StreamContent, ref i);
						if (StreamContent[i] == '<')
						{
							i++;
							int num5 = i;
							StringUtils.SkipToHexaStringEnd(StreamContent, ref num5);
							@value = StreamContent.Substring(i, num5 - i);
							i = num5;
							i++;
						}
						//Wrong stream content section can cause a infinite loop. This way break the loop and don't add partially parsed map.
						if (i == num13)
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
						int num6 = i;
						string text = null;
						string text2 = null;
						System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
						StringUtils.SkipWhitespaces(StreamContent, ref i);
						if (StreamContent[i] == '<')
						{
							i++;
							int num7 = i;
							StringUtils.SkipToHexaStringEnd(StreamContent, ref num7);
							text = StreamContent.Substring(i, num7 - i);
							i = num7;
							i++;
						}
						StringUtils.SkipWhitespaces(StreamContent, ref i);
						if (StreamContent[i] == '<')
						{
							i++;
							int num8 = i;
							StringUtils.SkipToHexaStringEnd(StreamContent, ref num8);
							text2 = StreamContent.Substring(i, num8 - i);
							i = num8;
							i++;
						}
						StringUtils.SkipWhitespaces(StreamContent, ref i);
						if (StreamContent[i] == '[')
						{
							i++;
							int num9 = i;
							StringUtils.SkipToArrayEnd(StreamContent, ref num9);
							string content = StreamContent.Substring(i, num9 - i);
							list = ExtractDestStringList(content);
							i = num9;
							i++;
						}
						else if (StreamContent[i] == '<')
						{
							i++;
							int num10 = i;
							StringUtils.SkipToHexaStringEnd(StreamContent, ref num10);
							list.Add(StreamContent.Substring(i, num10 - i));
							i = num10;
							i++;
						}
						//Wrong stream content section can cause a infinite loop. This way break the loop and don't add partially parsed map.
						if (i == num6)
						{
							break;
						}
						StringUtils.SkipWhitespaces(StreamContent, ref i);
						try
						{
							int srcLow = int.Parse(text, System.Globalization.NumberStyles.HexNumber);
							int num11 = int.Parse(text2, System.Globalization.NumberStyles.HexNumber);
							if (list.Count == 1)
							{
								long num12 = long.Parse(list[0], System.Globalization.NumberStyles.HexNumber);
								for (int j = 0; j <= num11 - srcLow; j++)
								{
									int key2 = srcLow + j;
									string value2 = Convert.ToString(j + num12, 16);
									AddToParsedTable(key2, value2);
								}
							}
							else
							{
								for (int k = 0; k <= num11 - srcLow; k++)
								{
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
			if (m_parsedTable.ContainsKey(key))
			{
				m_parsedTable[key] = value;
				if (NeedToGenerateReversedTable)
				{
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

		private System.Collections.Generic.List<string> ExtractDestStringList(string content)
		{
			System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
			int i = 0;
			while (i < content.Length)
			{
				if (content[i] == '<')
				{
					i++;
					int num = i;
					StringUtils.SkipToHexaStringEnd(content, ref num);
					string item = content.Substring(i, num - i);
					i = num;
					i++;
					list.Add(item);
				}
				StringUtils.SkipWhitespaces(content, ref i);
			}
			return list;
		}
	}
}
