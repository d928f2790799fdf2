/*
 * Decodes PDF stream content by walking the stream dictionary's Filter list in order, so each
 * filter's output becomes the next filter's input. The matching DecodeParms entry is picked by the
 * same index. Flate and LZW output then passes through ApplyPredictor, which reverses TIFF or PNG
 * row prediction, and LzwDecode keeps its own code table. An image filter ends the chain at once
 * and sets the out encoding, so filters after it in the array are not applied. Without a document,
 * filter names and parameters are used as found and indirect references are not resolved.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RallaRen
{
    /// <summary>
    /// Applies the filters named in a stream dictionary (ISO 32000-1, 7.4) to the stream's bytes.
    /// The image filters (DCT, JPX, CCITTFax, JBIG2) end the chain: their data is handed back as an
    /// encoded image and the encoding is reported to the caller.
    /// </summary>
    internal static class PDFDecompressor
    {
        /// <summary>
        /// Decodes a stream that is not an image; an image filter leaves its data encoded.
        /// </summary>
        public static byte[] DecompressObject(StreamObject stream, int length)
        {
            PDFStreamEncoding encoding;
            // With no document and isImage false, CCITTFax and JBIG2 data comes back still
            // encoded, and the reported encoding is discarded.
            return DecompressObject(stream, length, null, out encoding, false);
        }

        /// <summary>
        /// Decodes the first <paramref name="length"/> bytes of the stream content (all of it when
        /// the length is unknown). For images the CCITTFax and JBIG2 data is turned into TIFF and PNG
        /// bytes, and DCT and JPX data is returned as it is.
        /// </summary>
        public static byte[] DecompressObject(StreamObject stream, int length, PDFDocument doc, out PDFStreamEncoding encoding, bool isImage)
        {
            // RawData stays the reported encoding unless an image filter is met.
            encoding = PDFStreamEncoding.RawData;
            byte[] data = stream.Content;
            if (data == null)
            {
                return null;
            }
            // A positive length shorter than the content trims it; a length of zero or less, or
            // one at least as long as the content, keeps every byte. Example: 100 content bytes
            // and length 60 keep bytes 0-59.
            if (length > 0 && length < data.Length)
            {
                byte[] cut = new byte[length];
                Array.Copy(data, cut, length);
                data = cut;
            }

            DictionaryObject dict = stream.StreamDictionary;
            // The full key is tried before its abbreviation. A single name or dictionary becomes a
            // one-item list, an array becomes its resolved items, and a missing entry becomes an
            // empty list.
            List<PDFObject> filters = GetList(Resolve(doc, dict.GetValue("Filter") ?? dict.GetValue("F")), doc);
            List<PDFObject> parms = GetList(Resolve(doc, dict.GetValue("DecodeParms") ?? dict.GetValue("DP")), doc);

            // Filters run in array order, the first one named being decoded first.
            for (int i = 0; i < filters.Count; i++)
            {
                // Entries that are not names are skipped, but i still advances, so parameters stay
                // paired by position.
                NameObject filter = filters[i] as NameObject;
                if (filter == null)
                {
                    continue;
                }
                // DecodeParms pairs with Filter by index. A missing or non-dictionary entry gives
                // null, which GetInt treats as all defaults.
                DictionaryObject parm = i < parms.Count ? parms[i] as DictionaryObject : null;
                switch (filter.Val)
                {
                    case "FlateDecode":
                    case "Fl":
                        // Predictors are undone only after Flate and LZW.
                        data = ApplyPredictor(FlateDecoder.Decode(data), parm);
                        break;
                    case "LZWDecode":
                    case "LZW":
                        // EarlyChange defaults to 1, which widens codes one table entry sooner.
                        data = ApplyPredictor(LzwDecode(data, GetInt(parm, "EarlyChange", 1)), parm);
                        break;
                    case "ASCIIHexDecode":
                    case "AHx":
                        data = ASCIIHexDecoder.Decode(data);
                        break;
                    case "ASCII85Decode":
                    case "A85":
                        data = ASCII85Decoder.Decode(data);
                        break;
                    case "RunLengthDecode":
                    case "RL":
                        data = RunLengthDecoder.Decode(data);
                        break;
                    case "DCTDecode":
                    case "DCT":
                        // Image filters return at once, so any filter after them in the array is
                        // not applied.
                        encoding = PDFStreamEncoding.JpegImage;
                        return data;
                    case "JPXDecode":
                        encoding = PDFStreamEncoding.Jpeg2000Image;
                        return data;
                    case "CCITTFaxDecode":
                    case "CCF":
                        encoding = PDFStreamEncoding.TiffImage;
                        // CCITT data is wrapped by TiffDecoder only when isImage is set; otherwise
                        // the raw fax bytes go back.
                        return isImage ? TiffDecoder.DecodeTiff(dict, data, data.Length, doc) : data;
                    case "JBIG2Decode":
                        encoding = PDFStreamEncoding.JBIG2Image;
                        return isImage ? JBIG2Decoder.Decode(dict, data, doc) : data;
                    default:
                        // An unknown filter name aborts the whole decode rather than passing bytes
                        // on undecoded.
                        throw new NotSupportedException("Unsupported stream filter: " + filter.Val);
                }
            }
            return data;
        }

        private static PDFObject Resolve(PDFDocument doc, PDFObject obj)
        {
            // Without a document nothing is resolved, so an indirect reference comes back
            // unchanged and fails the later NameObject or DictionaryObject casts.
            return doc == null ? obj : doc.GetPdfObject(obj);
        }

        private static List<PDFObject> GetList(PDFObject obj, PDFDocument doc)
        {
            List<PDFObject> list = new List<PDFObject>();
            if (obj is ArrayObject)
            {
                foreach (PDFObject item in (ArrayObject)obj)
                {
                    list.Add(Resolve(doc, item));
                }
            }
            else if (obj != null)
            {
                list.Add(obj);
            }
            return list;
        }

        private static int GetInt(DictionaryObject dict, string key, int defaultValue)
        {
            NumericObject value = dict == null ? null : dict.GetValue(key) as NumericObject;
            // A real value is truncated toward zero by the cast, so 2.9 gives 2.
            return value == null ? defaultValue : (int)value.Val;
        }

        /// <summary>
        /// Undoes the TIFF (2) or PNG (10-15) predictor named in the decode parameters (7.4.4.4).
        /// </summary>
        private static byte[] ApplyPredictor(byte[] data, DictionaryObject parm)
        {
            // A missing Predictor, or any value below 2, means no prediction.
            int predictor = GetInt(parm, "Predictor", 1);
            if (predictor < 2)
            {
                return data;
            }
            int colors = GetInt(parm, "Colors", 1);
            int bpc = GetInt(parm, "BitsPerComponent", 8);
            int columns = GetInt(parm, "Columns", 1);
            // bpp is the number of bytes per whole pixel, at least 1, so samples smaller than a
            // byte are compared with the previous byte. Example: Colors 3, BitsPerComponent 8 and
            // Columns 100 give bpp 3 and rowLength 300; Colors 1, BitsPerComponent 1 and Columns
            // 10 give bpp 1 and rowLength 2.
            int bpp = Math.Max(1, colors * bpc / 8);
            int rowLength = (colors * bpc * columns + 7) / 8;

            // TIFF predictor 2 adds each byte to the byte one pixel to its left, working byte by
            // byte. A trailing partial row is left as it is.
            if (predictor == 2)
            {
                byte[] result = (byte[])data.Clone();
                for (int row = 0; row + rowLength <= result.Length; row += rowLength)
                {
                    for (int i = bpp; i < rowLength; i++)
                    {
                        result[row + i] = (byte)(result[row + i] + result[row + i - bpp]);
                    }
                }
                return result;
            }

            // Every other value of 3 or more is treated as PNG. Each row is one filter-type byte
            // followed by rowLength bytes, and that tag byte, not the Predictor value, selects the
            // filter.
            MemoryStream output = new MemoryStream();
            // previous starts as zeros, which gives the first row an up neighbour of 0.
            byte[] previous = new byte[rowLength];
            byte[] current = new byte[rowLength];
            for (int pos = 0; pos + 1 < data.Length; pos += rowLength + 1)
            {
                int type = data[pos];
                // A short last row is zero-padded for the arithmetic, but only its real bytes are
                // written.
                int count = Math.Min(rowLength, data.Length - pos - 1);
                Array.Clear(current, 0, rowLength);
                Array.Copy(data, pos + 1, current, 0, count);
                // Filter type 0 and unknown types leave the row as read. left uses already-decoded
                // bytes of the current row; up and upLeft use the decoded previous row.
                for (int i = 0; i < rowLength; i++)
                {
                    int left = i >= bpp ? current[i - bpp] : 0;
                    int up = previous[i];
                    int upLeft = i >= bpp ? previous[i - bpp] : 0;
                    switch (type)
                    {
                        case 1: current[i] = (byte)(current[i] + left); break;
                        case 2: current[i] = (byte)(current[i] + up); break;
                        // Average adds the floor of (left + up) / 2 before the byte wraps.
                        case 3: current[i] = (byte)(current[i] + ((left + up) >> 1)); break;
                        case 4: current[i] = (byte)(current[i] + Paeth(left, up, upLeft)); break;
                    }
                }
                output.Write(current, 0, count);
                // Swapping the buffers makes this row the next row's previous without allocating a
                // new array.
                byte[] swap = previous;
                previous = current;
                current = swap;
            }
            return output.ToArray();
        }

        private static int Paeth(int a, int b, int c)
        {
            // Picks whichever of left (a), up (b) and upper-left (c) is closest to a + b - c, with
            // ties going to a, then b. Example: a 10, b 20, c 15 give p 15 and distances 5, 5 and
            // 0, so c is chosen.
            int p = a + b - c;
            int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return (pa <= pb && pa <= pc) ? a : (pb <= pc ? b : c);
        }

        /// <summary>
        /// LZW decoding with the 256 clear and 257 end-of-data codes (7.4.4.2).
        /// </summary>
        private static byte[] LzwDecode(byte[] data, int earlyChange)
        {
            MemoryStream output = new MemoryStream();
            List<byte[]> table = new List<byte[]>();
            int codeLength = 9;
            byte[] previous = null;
            int bitBuffer = 0, bitCount = 0;
            // reset fills codes 0-255 with single bytes and reserves 256 and 257 as null entries,
            // so the first added string gets code 258.
            Action reset = () =>
            {
                table.Clear();
                for (int i = 0; i < 256; i++) table.Add(new[] { (byte)i });
                table.Add(null);
                table.Add(null);
                codeLength = 9;
                previous = null;
            };
            reset();
            foreach (byte b in data)
            {
                // Bits are taken most significant first. Older bits shift out of the top of the
                // int; they are no longer needed, since fewer than 20 unread bits are ever held.
                bitBuffer = (bitBuffer << 8) | b;
                bitCount += 8;
                while (bitCount >= codeLength)
                {
                    int code = (bitBuffer >> (bitCount - codeLength)) & ((1 << codeLength) - 1);
                    bitCount -= codeLength;
                    if (code == 256)
                    {
                        reset();
                        continue;
                    }
                    if (code == 257)
                    {
                        return output.ToArray();
                    }
                    byte[] entry;
                    // A known code gives its table string. A code not yet in the table is taken as
                    // the previous string plus that string's own first byte.
                    if (code < table.Count && table[code] != null)
                    {
                        entry = table[code];
                    }
                    else if (previous != null)
                    {
                        entry = new byte[previous.Length + 1];
                        previous.CopyTo(entry, 0);
                        entry[previous.Length] = previous[0];
                    }
                    else
                    {
                        // An unknown code right after a reset has no previous string to build
                        // from.
                        throw new InvalidDataException("Invalid LZW code.");
                    }
                    output.Write(entry, 0, entry.Length);
                    // Each code after the first adds a new entry: the previous string plus the
                    // first byte of the current one.
                    if (previous != null)
                    {
                        byte[] added = new byte[previous.Length + 1];
                        previous.CopyTo(added, 0);
                        added[previous.Length] = entry[0];
                        table.Add(added);
                    }
                    previous = entry;
                    // Code width grows to 10, 11 and 12 bits when the next table size reaches 512,
                    // 1024 and 2048. EarlyChange 1 moves each step one code earlier. Example: 511
                    // entries with EarlyChange 1 give next 512, so codes become 10 bits.
                    int next = table.Count + earlyChange;
                    codeLength = next >= 2048 ? 12 : next >= 1024 ? 11 : next >= 512 ? 10 : 9;
                }
            }
            // Data without an end-of-data code still returns what was decoded.
            return output.ToArray();
        }
    }
}
