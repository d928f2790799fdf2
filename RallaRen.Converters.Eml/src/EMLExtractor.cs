/*
 * Static text helpers that read header fields, cut the raw message into parts and decode encoded
 * content. GetNextContentTypeData splits the message at "Content" header lines and multipart
 * boundaries, and ExtractHeader with GetTypeOfHeader classifies each piece. GetAttribute reads
 * single attribute values. GetEmlBaseInfo reads address and subject fields, unfolding continuation
 * lines and decoding RFC 2047 encoded words through ParseEncodedString, which uses
 * GetQuotedPrintableHandleData for Q encoding.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using RallaRen.DocumentConversion;
using System.Xml.XPath;
using System.Xml;

namespace RallaRen {
  /// <summary>
  /// Extractor class, that offers several extracting options for e-mail files
  /// </summary>
  class EMLExtractor {
      /// <summary>
      /// Extracts informations out of the eml data
      /// </summary>
      /// <param name="data">data where to extract from</param>
      /// <param name="infoName">info to extract</param>
      /// <returns>the extracted info</returns>
      public static string GetEmlBaseInfo(string data, string infoName) {
      // With Multiline, "^" matches at any line start, so the first line anywhere in the text that
      // begins with the name and a colon wins (case-sensitive). "." stops at "\n" but keeps a
      // trailing "\r".
      string pattern = "^" + infoName + ":.*";
      Regex regex = new Regex(pattern, RegexOptions.Multiline);
      Match match = regex.Match(data);

      if (!match.Success)
        return null;

      string attrString = (match.Value).Substring(infoName.Length + 1);

      // An address field is returned as is when it holds no encoded-word markers and its sanitized
      // form does not end in a comma; otherwise the scan below follows the list across lines.
      if ((infoName.Equals("From") || infoName.Equals("Cc") || infoName.Equals("To") || infoName.Equals("BCC") ) && (!Utils.Sanitize(attrString, InputFormat.eml, Utils.SanitizeType.Normal).EndsWith(",") && !attrString.Contains("=?") && !attrString.Contains("?="))) 
      {
        return attrString;
      }
      else if (infoName.Equals("From") || infoName.Equals("To") || infoName.Equals("Cc") || infoName.Equals("BCC")) {
        // The scan restarts in the raw text after "Name: ", which assumes one space after the
        // colon.
        int searchingIndex = match.Index + (infoName + ": ").Length;
        attrString = string.Empty;

        // Each pass reads one address: it skips line breaks and tabs, then copies characters until
        // a closing ">" or a line end that starts no folded line. A "," right after that point
        // starts another pass, and anything else returns the result. Example, once here: "To: A
        // <a@x>,\r\n B <b@y>" yields "A <a@x>,  B <b@y>".
        while (true)
        {
          string temp = string.Empty;
          while(searchingIndex < data.Length && (data[searchingIndex] == '\n' || data[searchingIndex] == '\r' || data[searchingIndex] == '\t'))
          {
            searchingIndex++;
          }

          //Name extracting
          int i;
          for (i = searchingIndex; i < data.Length; i++) { 
            // A line end followed by a space or tab is a folded continuation and is read on; any
            // other line end closes the field.
            if (data[i] == '\n' && (i + 1 >= data.Length || (data[i + 1] != ' ' && data[i + 1] != '\t'))) {
              searchingIndex = i;
              break;
            }
            // Line breaks of a folded value are dropped, which unfolds it.
            if (data[i] != '\r' && data[i] != '\n') temp += data[i];
            if(data[i] == '>') {
              searchingIndex = i + 1;
              break;
            }
          }

          // Only pieces that contain encoded-word markers are decoded; the rest is kept verbatim.
          if (temp.Contains("=?") || temp.Contains("?=")) attrString += ParseEncodedString(temp);
          else attrString += temp;

          if (searchingIndex < data.Length && data[searchingIndex] == ',') { 
            searchingIndex++;
            attrString += ", "; 
            continue;
          }
          else
            return attrString;
        }
      }
      else if (infoName.Equals("Subject"))
      {
        // A subject without encoded words keeps its first-line value, leading space included.
        if (!attrString.Contains("=?") && !attrString.Contains("?=")) return attrString;

        string subjectString = string.Empty;
        int searchingIndex = match.Index + (infoName + ": ").Length;
        attrString = string.Empty;
        // Plain text before the first encoded word is kept as is, and the scan then starts at that
        // word.
        int firstEncoded = match.Value.IndexOf("=?");
        if (firstEncoded > (infoName + ": ").Length)
        {
          attrString = match.Value.Substring((infoName + ": ").Length, firstEncoded - (infoName + ": ").Length);
          searchingIndex = match.Index + firstEncoded;
        }

        // Each pass skips line breaks, tabs and spaces, so whitespace between two encoded words is
        // dropped. It then copies one encoded word up to its closing "?=" and decodes it. Anything
        // other than another "=?" ends the subject.
        while (true)
        {
          string temp = string.Empty;
          while (searchingIndex + 2 <= data.Length && (data.Substring(searchingIndex,2).Contains("\n") || data.Substring(searchingIndex, 2).Contains("\r") || data.Substring(searchingIndex, 2).Contains("\t") || data[searchingIndex] == ' '))
          {
            searchingIndex++;
          }
          
          if(searchingIndex + 2 > data.Length || data.Substring(searchingIndex, 2) != "=?") return attrString; // Last Subject Block

          int i;
          bool blockEnded = false;
          for (i = searchingIndex; i < data.Length; i++)
          {
            // The value ends at a line break that no folding whitespace follows.
            if (data[i] == '\n' && (i + 1 >= data.Length || (data[i + 1] != ' ' && data[i + 1] != '\t'))) break;
            temp += data[i];
            if (i + 3 < data.Length && data.Substring(i, 2) == "?=" && char.IsWhiteSpace(data[i+3]))
            {
              temp += "=";
              searchingIndex = i + 2;
              blockEnded = true;
              break;
            }
          }
          attrString += ParseEncodedString(temp);
          // A final encoded word that is not followed by a fold never meets the end test, so it
          // takes the rest of its line and parsing stops there.
          if (!blockEnded) return attrString;
        }

      }

      return attrString;
    }

      /// <summary>
      /// Decodes the span from the first "=?" to the last "?=" and keeps the text around it. The
      /// span, with "=?" removed, is split on "?" into charset, encoding letter and payload.
      /// Example: "=?utf-8?B?SGk=?=" gives "utf-8", "B", "SGk=" and decodes to "Hi". Missing or
      /// reversed markers, fewer than three pieces, or an unknown charset for B return the input
      /// unchanged.
      /// </summary>
      private static string ParseEncodedString(string input) {
      string origInput = input;
      int encodedStart = input.IndexOf("=?");
      int encodedEnd = input.LastIndexOf("?=");
      if (encodedStart < 0 || encodedEnd < encodedStart) return origInput;
      string before = input.Substring(0, encodedStart);
      string after = input.Substring(encodedEnd + 2);
      string [] parts = input.Substring(encodedStart, encodedEnd + 2 - encodedStart).Replace("=?", "").Split('?');
      if (parts.Length < 3) return origInput;
      switch (parts[1].ToLower())
      {
        case "q":
          // In Q encoding "_" stands for a space, so it is replaced after decoding.
          input = GetQuotedPrintableHandleData(parts[2], parts[0]).Replace('_',' ');
          break;
        case "b":
          byte[] binaryData = System.Convert.FromBase64String(parts[2]);
          Encoding encoding = null;
          try
          {
            encoding = System.Text.Encoding.GetEncoding(parts[0]);
          }
          catch
          {
            return origInput;
          }
          input = encoding.GetString(binaryData);
          break;
      }

      return before + input + after;
    }

    /// <summary>
    /// Extracts the header of eml data
    /// </summary>
    /// <param name="data">to extract the header of</param>
    public static string ExtractHeader(string data) {
      // The header ends at the first blank line at or after index 2. A failed match has Index 0,
      // which gives an empty header.
      Regex regex = new Regex("\r\n\r\n");
      Match match = regex.Match(data, 2);
      string header = data.Substring(0, match.Index);

      return header;
    }

    /// <summary>
    /// returns the type of the header
    /// </summary>
    /// <param name="data">to extract the header of</param>
    /// <returns></returns>
    public static ContentType GetTypeOfHeader(string data)
    {
      // A Content-Disposition containing "attachment" wins over any Content-Type. The type tests
      // are plain substring checks run in this order.
      string contentType = GetAttribute(data, "Content-Type");
      string contentDesc = GetAttribute(data, "Content-Disposition");

      if (contentDesc.Contains("attachment"))
        return ContentType.Attachment;
      if (contentType.Contains("text/plain"))
        return ContentType.Text;
      else if (contentType.Contains("text/html"))
        return ContentType.Html;
      else if (contentType.Contains("text/xml"))
        return ContentType.Xml;
      else if (contentType.Contains("text/richtext"))
        return ContentType.Rtf;
      else if (contentType.Contains("multipart"))
        return ContentType.MIME;
      else if (contentType.Contains("image"))
        return ContentType.Image;
      else if (contentType.Contains("application"))
        return ContentType.Attachment;
      return ContentType.Unknown;
    }

    /// <summary>
    /// Extracts the next eml data out of the full data corresponding to the given index.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="startat"></param>
    /// <returns></returns>
    public static EmlObjectInfo GetNextContentTypeData(string data, int startat) {
      int endIndex = 0;
      string eml = string.Empty;
      string header = string.Empty;
      Regex regex = new Regex("^Content.*\\r\\n" , RegexOptions.Multiline);
      Match match = regex.Match(data, startat);

      if (!match.Success)
        return new EmlObjectInfo(null, data.Length);

      // The header runs from the Content line to the next blank line, or to the end of the text,
      // and gets a blank line appended either way.
      if (match.Success) {
        header += match.Value;
        Regex regex3 = new Regex("\r\n\r\n");
        Match match2 = regex3.Match(data, match.Index);
        if (match2.Success)
          header = data.Substring(match.Index, match2.Index - match.Index) + "\r\n\r\n";
        else
          header = data.Substring(match.Index) + "\r\n\r\n";
      }

      // A multipart part is returned whole, nested parts included, up to and including its closing
      // "--boundary--", and the caller resumes after it. Example: "boundary=\"b1\"" gives boundary
      // "b1", so the part ends after "--b1--". Without that closing line the part takes the rest
      // of the text.
      if (header.Contains("multipart")) {
        string boundaryString = string.Empty; //The boundary string is used to determine the end of the multipart
        int tempIndex = -1;
        int tempLenght = -1;
        if (header.IndexOf("boundary=\"") != -1) {
          tempIndex = header.IndexOf("boundary=\"") + "boundary=\"".Length;
          tempLenght = header.IndexOf("\"", tempIndex);
          if (tempLenght == -1)
            tempLenght = header.IndexOf("\r\n", tempIndex);
        }
        else {
          tempIndex = header.IndexOf("boundary=") + "boundary=".Length;
          tempLenght = header.IndexOf("\r\n", tempIndex);
        }
        boundaryString = header.Substring(tempIndex, tempLenght - tempIndex);
        
        // Regex.Escape keeps characters such as "+" or "." in the boundary literal.
        Regex regex2 = new Regex("--" + Regex.Escape(boundaryString) + "--"); 
        Match match2 = regex2.Match(data, match.Index);
        if (match2.Success) {
          eml = data.Substring(match.Index, match2.Index - match.Index + match2.Length);
          endIndex = match2.Index + match2.Length;
        }
        else {
          eml = data.Substring(match.Index);
          endIndex = data.Length;
        }
        return new EmlObjectInfo(eml, endIndex);
      }
      else if (header.Contains("text/plain") || header.Contains("text/html") || header.Contains("application") || header.Contains("image") || header.Contains("image") || header.Contains("text")) {
        // The part ends at the start of the next line beginning with "Content-" after this part's
        // header.
        Regex regex4 = new Regex("^Content-.*", RegexOptions.Multiline);
        // Math.Min keeps the start inside the text, because the appended blank line can make the
        // header longer than what remains.
        Match match3 = regex4.Match(data, Math.Min(match.Index + header.Length, data.Length));
        if (!match3.Success) {
          endIndex = data.Length;
          eml = data.Substring(match.Index);
        }
        else {
          endIndex = match3.Index;
          eml = data.Substring(match.Index, match3.Index - match.Index);
        }
        return new EmlObjectInfo(eml, endIndex);
      }
      else
        return null;
    }

    /// <summary>
    /// Returns the attribute string to an attribte name
    /// </summary>
    /// <param name="textAttributes"></param>
    /// <param name="attributeName"></param>
    /// <returns></returns>
    public static string GetAttribute(string textAttributes, string attributeName) {
      string curAttribute = string.Empty;

      Regex regex = new Regex(attributeName);
      Match match = regex.Match(textAttributes);

      if (match.Success) {
        int index = match.Index + attributeName.Length;

        while (index < textAttributes.Length && (textAttributes[index] == ' ' || textAttributes[index] == '"' || textAttributes[index] == ':' || textAttributes[index] == '=' || textAttributes[index] == '<'))
          index++;
       
        while (index < textAttributes.Length && textAttributes[index] != '\r' && textAttributes[index] != '\n'  && textAttributes[index] != ';' && textAttributes[index] != '"' && textAttributes[index] != '>') {
          curAttribute += textAttributes[index];
          index++;
          if (index == textAttributes.Length)
          {
            break;
          }
        }
      }
      return curAttribute;
    }

    /// <summary>
    /// Decodes quoted-printable text. Soft line breaks "=\r\n" are removed, each "=XX" becomes the
    /// byte XX, and other characters become ASCII bytes (non-ASCII ones turn into "?"). The bytes
    /// are then read in the given charset. Example with "utf-8": "caf=C3=A9" gives bytes 63 61 66
    /// C3 A9, read as "café". A "=" followed by two characters that are not hex digits makes
    /// int.Parse throw.
    /// </summary>
    public static string GetQuotedPrintableHandleData(string data, string charset)
    {
        string orData = data;
        MemoryStream ms = new MemoryStream();
        data = data.Replace("=\r\n", "");

        int index = 0;
        int searchingStartIndex = 0;
        while (data.IndexOf('=', searchingStartIndex) != -1)
        {
            index = data.IndexOf('=', searchingStartIndex);
            //get the chars before the Hex
            byte[] before = Encoding.ASCII.GetBytes(data.Substring(searchingStartIndex, index - searchingStartIndex));
            ms.Write(before, 0, before.Length);

            // A "=" with fewer than two characters after it is not decoded; the loop stops and the
            // rest, "=" included, is copied below.
            if (index + 2 >= data.Length)
            {
                searchingStartIndex = index;
                break;
            }

            //Converts the Hex to a byte out of ms and add the byte to the MemoryStream
            string hexString = data[index + 1].ToString() + data[index + 2].ToString();
            int hex = int.Parse(hexString, System.Globalization.NumberStyles.HexNumber);
            ms.WriteByte((byte)hex);

            searchingStartIndex = index + 3;
        }

        //get left part 
        if (searchingStartIndex < data.Length)
        {
            byte[] after = Encoding.ASCII.GetBytes(data.Substring(searchingStartIndex));
            ms.Write(after, 0, after.Length);
        }

        ms.Seek(0, SeekOrigin.Begin);

        StreamReader sr;
        // ISO-8859-1 is read as code page 1252.
        if (charset.Equals("ISO-8859-1", StringComparison.OrdinalIgnoreCase))
            sr = new StreamReader(ms, Encoding.GetEncoding(1252));
        else
        {
            // An empty or unknown charset falls back to the default encoding.
            try { sr = new StreamReader(ms, Encoding.GetEncoding(charset)); }
            catch (ArgumentException) { sr = new StreamReader(ms, GlobalConstants.DefaultEncoding); }
        }
        string parsed = sr.ReadToEnd();

        return parsed;
    }
  }
}
