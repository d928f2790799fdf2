namespace RallaRen
{
	using System;
	using System.Xml;
	using System.IO;
	using RallaRen.DocumentConversion;

	public class PlainTextToFlowDocument
	{
		/// <summary>
		/// Parts are cut at 60 to 89 characters, or 90 when no separator is found. A 200-character
		/// line gives parts of 60 to 90 characters each until 90 or fewer remain.
		/// </summary>
		const int LINE_LENGTH = 60;
		const int halfLineLength = LINE_LENGTH / 2;	//	Search range for line splitting.

		/// <summary>
		/// This method performs text input preprocessing in order to build a valid text
		/// structure so that it can be interpreted correctly by the conversion core.
		/// </summary>
		/// <param name="inStm">Input text file</param>
		/// <param name="outStm">Output text file</param>
		public static void ConvertToFlowDocument(Stream inStm, Stream outStm)
		{
			//	Create a streamreader to process the original text file.
			StreamReader sr = new StreamReader(inStm);
			// An empty input stream gives a section with no paragraphs.
			string line = string.Empty;
			//	Create a new XMLWriter to assemble the result in.
			XmlWriter xw = XmlWriter.Create(outStm);
			//	Prepare the Xml structure.
			xw.WriteStartDocument();

			xw.WriteStartElement("document", GlobalConstants.FlowDocumentNamespace);

			//	Write the resource.
			string resource = "<resources><font-resource key=\"Arial%1%1%A%A\" font-family=\"Arial\" font-weight=\"normal\" font-style=\"normal\"/></resources>"; 
			// WriteRaw bypasses escaping, so this markup goes out exactly as written. It must sit
			// inside the document element and before the section.
			xw.WriteRaw(resource);

			xw.WriteStartElement("section");

			//	Read the text file until the end.
			try
			{
				// Read failures are wrapped so callers see one exception type for this converter.
				line = sr.ReadLine();
			}
			catch(Exception e)
			{
				throw new UnexpectedErrorException("Plain Text processing", e);
			}
			
			while (line != null)
			{
				//	Wrap the paragraph and text containers.
				xw.WriteStartElement("para");

				//	If the line exceeds the maximum line length a new line element is generated.
				if(line.Length > LINE_LENGTH) {
					int pos = 0;

					//	Split lines as long as there are lines to be split.
					while(pos < line.Length) {
						// Splitting runs on the original text, before control characters are
						// replaced. The replacement keeps the length, so the cut positions still
						// hold.
						string part = GetNextLinePart(line, ref pos);
						
						//	Check for control characters.
						part = ControlCharCheck(part);
						
						//	Write part of original line to newly constructed page.
						xw.WriteStartElement("text");
						// Preserve keeps leading and trailing spaces, because a cut leaves the
						// separator at the end of a part.
						xw.WriteAttributeString("xml","space", "", "preserve");				            
						xw.WriteString(part);
						xw.WriteEndElement();
					}
				}
				else
				{
					//	Check for control characters.
					line = ControlCharCheck(line);

					// An empty line still produces a paragraph with an empty text element, so
					// blank lines survive.
					xw.WriteStartElement("text");
				    xw.WriteAttributeString("xml","space", "", "preserve");				            
				    xw.WriteString(line);
					xw.WriteEndElement();
				}

				xw.WriteEndElement();

				//	Move on to the next line.
				try
				{
					line = sr.ReadLine();
				}
				catch(Exception e1)
				{
					throw new UnexpectedErrorException("PlainText document processing", e1);
				}
			}

			//	Close Section and Document elements.
			xw.WriteEndElement();
			xw.WriteEndElement();

			//	Close the XML structure and flush contents to target stream.
			xw.WriteEndDocument();
			// The writer is flushed but not closed, so outStm stays open for the caller to read
			// back.
			xw.Flush();
		}

		private static string ControlCharCheck (string line)
		{
			//	Control chars are replaced by iterating through the line.
			char[] CharArray = line.ToCharArray();
			line = string.Empty;
			for (int i = 0; i < CharArray.Length; i++)
			{
				// Tabs count as control characters, so they also become "?". Each character maps
				// to exactly one character.
				if (char.IsControl(CharArray[i]) == false)
					line += CharArray[i].ToString();
				else
					line += "?";	
			}
			return line;
		}

		/// <summary>
		/// This method handles the task of chopping up lines that are longer
		/// and also respects the need to split on whitespaces, line breaks, etc.
		/// </summary>
		/// <param name="line">Text string to split</param>
		/// <param name="crtPos">Reference to the current position in the string</param>
		private static string GetNextLinePart(string line, ref int crtPos)
		{
			//	If the remaining line is shorter than the max. line length, just return
			//	the rest of the line as the last element. 
			if(crtPos + LINE_LENGTH + halfLineLength >= line.Length)
			{
				string rest = line.Substring(crtPos, line.Length - crtPos);
				crtPos = line.Length;
				return rest;
			}

			//	Check for word separators.
			int ofs = 0;
			// The index tested is crtPos + 59 + ofs, at most crtPos + 89. The earlier check
			// guarantees more than 90 characters remain, so the index stays in range.
			while(ofs != halfLineLength)
			{
				// The separator is kept as the last character of the current part.
				if(CheckForWordSeparator(line[crtPos + LINE_LENGTH + ofs - 1]))
					break;
				else
					ofs++;
			}

			//	Extract the substring that is to be wrapped.
			string extract = line.Substring(crtPos, LINE_LENGTH + ofs);

			//	Update positional offset.
			crtPos = crtPos + (LINE_LENGTH + ofs);

			return extract;
		}

		/// <summary>
		/// This method checks wether a character is a whitespace or 
		/// separation character respectively.
		/// </summary>
		/// <param name="CharacterToCheck">Character to be examined</param>
		public static bool CheckForWordSeparator(char CharacterToCheck)
		{
			return char.IsPunctuation(CharacterToCheck) || char.IsWhiteSpace(CharacterToCheck) || char.IsSeparator(CharacterToCheck);
		}
	}
}
