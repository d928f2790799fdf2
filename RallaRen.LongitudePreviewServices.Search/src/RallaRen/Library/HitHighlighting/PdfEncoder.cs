/*
 * Maps text to and from sequences of character codes in a private-use range. Encode turns each
 * character into a hexadecimal character reference. Listed codes go through a small lookup table
 * and all other codes become 61728 minus the code. Decode HTML-decodes its input, reverses both
 * rules and passes any other character through unchanged. The two lookup tables are built lazily
 * from the same pair of parallel arrays, one table per direction.
 */
using System;
using System.Collections;
using System.Text;
using System.Web;

namespace RallaRen.Library.HitHighlighting
{
    /// <summary>
    /// Converts text to and from the private-use character codes found in PDF text.
    /// </summary>
    public class PdfEncoder
    {
        private const uint PrivateRangeLowerEnd = 57344u;
        private const uint PrivateRangeUpperEnd = 63743u;

        private static Hashtable m_ToPdfMappingTable;
        private static Hashtable m_FromPdfMappingTable;

        /// <summary>
        /// Parallel arrays: entry i of one pairs with entry i of the other. unicodeCodes holds 8217
        /// twice, so the to-PDF table keeps only its first pairing (61582), while the from-PDF
        /// table maps both 61582 and 61515 back to 8217.
        /// </summary>
        private static uint[] pdfCodes = new uint[] { 61472u, 61581u, 61580u, 61582u, 61560u, 61515u, 61600u, 61575u };
        private static uint[] unicodeCodes = new uint[] { 32u, 8220u, 8221u, 8217u, 174u, 8217u, 8226u, 8482u };

        public PdfEncoder()
        {
        }

        /// <summary>
        /// Every character becomes an entity. Code 100, for example, is not in the table, so it
        /// gives 61728 − 100 = 61628 and is written as &amp;#xF0BC;.
        /// </summary>
        public static string Encode(string text)
        {
            StringBuilder builder = new StringBuilder();
            uint pdfCode;

            foreach (char ch in text)
            {
                uint code = ch;
                if (ToPdfMappingTable.ContainsKey(code))
                {
                    pdfCode = (uint)ToPdfMappingTable[code];
                }
                else
                {
                    pdfCode = 61728u - code;
                }
                builder.AppendFormat("&#x{0:X};", pdfCode);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Entities are first decoded to characters, and then each character is mapped. Table
        /// entries are checked first, then codes strictly inside the private range and no higher
        /// than 61728 are reversed by the same subtraction (61628 gives back 100). Anything else is
        /// kept unchanged.
        /// </summary>
        public static string Decode(string pdfText)
        {
            StringBuilder builder = new StringBuilder();
            uint unicodeCode = 0u;
            string decodedText = HttpUtility.HtmlDecode(pdfText);

            foreach (char ch in decodedText)
            {
                uint code = ch;
                if (FromPdfMappingTable.ContainsKey(code))
                {
                    unicodeCode = (uint)FromPdfMappingTable[code];
                }
                else if (PrivateRangeLowerEnd < code && code < PrivateRangeUpperEnd && code <= 61728u)
                {
                    unicodeCode = 61728u - code;
                }
                else
                {
                    unicodeCode = code;
                }
                char decodedChar = Convert.ToChar(unicodeCode);
                builder.Append(decodedChar);
            }

            return builder.ToString();
        }

        /// <summary>
        /// True only when every character lies strictly between the two range bounds. An empty
        /// string returns true; entity text such as &amp;#xF0BC; returns false because &amp; is
        /// outside the range.
        /// </summary>
        public static bool IsEncoded(string text)
        {
            bool isEncoded = true;

            foreach (char ch in text)
            {
                if (!(PrivateRangeLowerEnd < ch && ch < PrivateRangeUpperEnd))
                {
                    isEncoded = false;
                    break;
                }
            }

            return isEncoded;
        }

        private static Hashtable FromPdfMappingTable
        {
            get
            {
                if (m_FromPdfMappingTable == null)
                {
                    m_FromPdfMappingTable = CreateFromPdfMappingTable();
                }
                return m_FromPdfMappingTable;
            }
        }

        private static Hashtable ToPdfMappingTable
        {
            get
            {
                if (m_ToPdfMappingTable == null)
                {
                    m_ToPdfMappingTable = CreateToPdfMappingTable();
                }
                return m_ToPdfMappingTable;
            }
        }

        private static Hashtable CreateFromPdfMappingTable()
        {
            return CreateMappingTable(pdfCodes.GetEnumerator(), unicodeCodes.GetEnumerator());
        }

        private static Hashtable CreateToPdfMappingTable()
        {
            return CreateMappingTable(unicodeCodes.GetEnumerator(), pdfCodes.GetEnumerator());
        }

        /// <summary>
        /// Pairs the two enumerators step by step until either runs out; a repeated key keeps its
        /// first value instead of throwing.
        /// </summary>
        private static Hashtable CreateMappingTable(IEnumerator keys, IEnumerator values)
        {
            Hashtable table = new Hashtable();
            keys.Reset();
            values.Reset();

            while (keys.MoveNext() && values.MoveNext())
            {
                if (!table.ContainsKey(keys.Current))
                {
                    table.Add(keys.Current, values.Current);
                }
            }

            return table;
        }
    }
}
