/*
 * Parses a PDF byte stream into a PDFDocument that holds the trailer dictionary, a list of objects
 * indexed by object number, and a font map. ReadPdf finds the header offset, reads the startxref
 * value near the end of the file, then loads a cross-reference stream or a classic xref table
 * along its Prev chain. It then reads each object at its listed offset, expands compressed object
 * streams, and loads, decrypts and joins stream data. If the trailer or xref cannot be used, it
 * falls back to scanning the whole file for "N G obj" headers. Every reader method shares the
 * single position of m_stm, so the order of calls matters, and several methods save and restore
 * that position around look-ahead reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using System.Globalization;


namespace RallaRen
{
    /// <summary>
    /// Stateful reader for one stream. The xref table it builds is a flat int array with two slots
    /// per object number: slot 2n holds a file offset, -1 for free, or an index inside an object
    /// stream, and slot 2n+1 holds the parent object stream number, or 0 for a direct object.
    /// </summary>
    internal class PDFReader
    {
        /// <summary>
        /// Value read after startxref. It is relative to the %PDF- header, so ReadXref adds
        /// m_PDFOffset before seeking.
        /// </summary>
        private int m_xrefPos = 0;
        #region Constants
        /// <summary>
        /// ReadOffset searches for this in the first 1024 bytes, and CheckTrailerIntegrity searches
        /// for it in the whole file.
        /// </summary>
        private const string HEADER_STRING = "%PDF-";
        /// <summary>
        /// ReadFileTrailer looks for the last occurrence of this keyword in the file's tail.
        /// </summary>
        private const string START_XREF_STRING = "startxref";
        /// <summary>
        /// Marks the end of a classic xref table; CheckTrailerIntegrity also scans the file for it.
        /// </summary>
        private const string TRAILING_STRING = "trailer";
        /// <summary>
        /// Largest number of bytes scanned for "xref" when the startxref offset does not land on
        /// that keyword; the scan starts up to 3000 bytes before the expected position.
        /// </summary>
        private const int TOLERANCE_INTERVAL = 6000;
        #endregion
        #region Attributes
        /// <summary>
        /// Current input for every token reader. ReadObjStm swaps it for an in-memory copy of a
        /// decompressed object stream and restores it afterwards.
        /// </summary>
        private System.IO.Stream m_stm = null;
        /// <summary>
        /// While true, ReadBlock does not try to read "N G R" and treats digits as a plain number.
        /// ReadIndirectRef sets it and clears it on each of its return paths.
        /// </summary>
        private bool m_Reference;
        /// <summary>
        /// Position of the first digit of a possible "N G R" reference; ReadIndirectRef rewinds to
        /// it when the pattern does not match.
        /// </summary>
        private Int64 m_address;
        /// <summary>
        /// Set by ReadPdf when trailer or xref reading throws, and by ReadXrefSection when it had
        /// to search for "xref". When true, ReadPdf takes the scan-based fallback, and
        /// ReadXrefSection refuses a second search. CheckTrailerIntegrity resets it and sets it
        /// again only when it finds a trailer with Root.
        /// </summary>
        private bool m_trailerFound;
        /// <summary>
        /// Index of "%PDF-" in the first 1024 bytes, or -1 when it is not there. Bytes before the
        /// header shift every offset the xref lists.
        /// </summary>
        private int m_PDFOffset;
        private PDFDocument m_document;
        /// <summary>
        /// Value of the trailer's Encrypt entry. It is cast to IndirectRef when objects are matched
        /// against it, and it stays null unless ReadXref reached a trailer.
        /// </summary>
        private PDFObject m_encryptObj;
        /// <summary>
        /// Value of the trailer's ID entry; it is handed to PDFDecrypter together with the
        /// encryption dictionary.
        /// </summary>
        private PDFObject m_fileID;
        /// <summary>
        /// Null until the object named by Encrypt has been read. Once set, ReadEncryptedStream
        /// decrypts every stream it loads, which is why stream contents are loaded only after all
        /// objects are parsed.
        /// </summary>
        private PDFDecrypter m_Decrypter;


        /// <summary>
        /// Exposes the shared input. Replacing it during a read changes what every token reader
        /// reads next.
        /// </summary>
        public System.IO.Stream Stm
        {
            get { return m_stm; }
            set { m_stm = value; }
        }
        #endregion

        /// <summary>
        /// ReadPdf replaces this with a fresh PDFDocument and fills it in.
        /// </summary>
        public PDFDocument Document
        {
            get { return m_document; }
            set { m_document = value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public PDFReader(Stream inStm)
        {
            // The stream must support Seek, Length and Position, because every reader method moves
            // around in it.
            m_stm = inStm;
        }

        /// <summary>
        /// Method to read the whole document
        /// </summary>
        public void ReadPdf()
        {
            // Entry point. It runs the header, trailer and xref steps in order and then picks
            // either the xref-driven object reader or the full-file scan.
            Logger.Debug("Reading PDF document");
            m_document = new PDFDocument();
            // Runs first because every xref offset is shifted by the header position it records.
            ReadOffset();
            try
            {
                // 1024 is the size of the file tail searched for startxref.
                ReadFileTrailer(1024);
                ReadXref();
            }
            catch (InvalidInputFormatException)
            {
                // Format errors of these two kinds end the read; any other exception from the
                // trailer or xref step switches to the fallback scan instead.
                throw;
            }
            catch (UnsupportedFormatException)
            {
                throw;
            }
            catch (Exception)
            {
                // The flag serves here as a request for the fallback path. It may also already be
                // true because ReadXrefSection had to search for the xref.
                m_trailerFound = true;
            }
            if (m_trailerFound)
            {
                // Makes sure a trailer with Root exists, scanning the file for one if needed,
                // before objects are read without the xref.
                CheckTrailerIntegrity();
                ReadObjectsWithoutXref();
            }
            else
            {
                try
                {
                    ReadObjects();
                }
                catch (Exception e)
                {
                    // ReadObjects failed partway through, so the partial xref and object list are
                    // cleared and the document is rebuilt by scanning the file.
                    Logger.Debug(string.Format("ReadObjects threw an exception, fall back to ReadObjectsWithoutXref. The exception is: {0}", e));
                    m_document.Xref = null;
                    m_document.Objects = null;
                    ReadObjectsWithoutXref();
                }
            }
        }


        /// <summary>
        /// Method to read the offset of the PDF header
        /// </summary>
        private void ReadOffset()
        {
            // Reads only the first 1024 bytes. If the stream is shorter, the rest of the buffer
            // stays zero and cannot match the header.
            int bytesToRead = 1024;
            byte[] bin = new byte[bytesToRead];
            m_stm.Read(bin, 0, bytesToRead);
            string str = StringUtils.BytesToString(bin);

            // Example: three bytes of junk before "%PDF-" give an offset of 3, which is later
            // added to every xref offset.
            m_PDFOffset = str.IndexOf(HEADER_STRING);

            // Return to the beginning of the stream

            m_stm.Seek(0, SeekOrigin.Begin);
        }


        /// <summary>
        /// Method to read the file trailer
        /// </summary>
        /// <param name="pos"></param>
        private void ReadFileTrailer(int pos)
        {
            // pos starts as the size of the tail to search and is then reused as the index of
            // "startxref" in that tail.
            Logger.Debug("Reading file trailer");
            try
            {
                int bytesToRead = 0;
                // Files shorter than the tail size are read whole from the start.
                if (m_stm.Length < pos)
                {
                    m_stm.Seek(0, SeekOrigin.Begin);
                    bytesToRead = (Int32)m_stm.Length;
                }
                else
                {
                    m_stm.Seek(-pos, SeekOrigin.End);
                    bytesToRead = pos;
                }

                byte[] bin = new byte[bytesToRead];
                m_stm.Read(bin, 0, bytesToRead);
                string str = StringUtils.BytesToString(bin);

                // LastIndexOf picks the final startxref, which belongs to the newest section when
                // updates have been appended to the file.
                pos = str.LastIndexOf(START_XREF_STRING);

                if (pos != -1)
                {
                    // Converts the index in the tail text back to an absolute position, with one
                    // character per byte. Example: a file length of 10000 with a 1024-byte tail
                    // and the keyword at index 1000 gives 10000 - (1024 - 1000) = 9976.
                    ReadObjectTrailer((int)(m_stm.Length - (str.Length - pos)));
                }
                else
                {
                    throw new Exception("Xref trailer processing failed.");
                }
            }
            catch (Exception ex)
            {
                // Rewinds before wrapping the error so later readers start from a known position.
                m_stm.Seek(0, SeekOrigin.Begin);
                throw new CorruptedDataException("PDF Trailer", ex);
            }
        }


        /// <summary>
        /// Method to read the xref
        /// </summary>

        private void ReadXref()
        {
            // Tries a cross-reference stream first. If the object at the offset is not "N G obj"
            // with a /Type /XRef stream, it falls back to parsing a classic "xref" table.
            Logger.Debug("Reading cross reference table");
            m_stm.Seek(m_xrefPos + m_PDFOffset, SeekOrigin.Begin);

            if (ReadXRefStream(m_xrefPos + m_PDFOffset))
            {
                // ReadXRefStreamObject has already made the newest xref stream's dictionary the
                // trailer.
                m_encryptObj = m_document.TrailerDictionary.GetValue("Encrypt");
                m_fileID = m_document.TrailerDictionary.GetValue("ID");
                return;
            }

            // The classic table path starts from an empty table.
            m_document.Xref = new XrefTable();
            m_stm.Seek(m_xrefPos + m_PDFOffset, SeekOrigin.Begin);
            char c;
            // Skips whitespace before the "xref" keyword, then steps back over the first other
            // byte so ReadXrefSection sees the whole line.
            do
            {
                c = (char)m_stm.ReadByte();
                if (!StringUtils.WhiteSpace(c))
                {
                    m_stm.Seek(-1, SeekOrigin.Current);
                }
            } while (StringUtils.WhiteSpace(c));

            // The first section read is the newest one, and its trailer supplies Encrypt and ID.
            m_document.TrailerDictionary = ReadXrefSection();
            m_encryptObj = m_document.TrailerDictionary.GetValue("Encrypt");
            m_fileID = m_document.TrailerDictionary.GetValue("ID");

            DictionaryObject trailer = m_document.TrailerDictionary;
            // Follows Prev links to older sections. Their entries fill only slots that are still
            // empty, so the values from newer sections win.
            while (true)
            {
                PDFObject prev = trailer.GetValue("Prev");
                if (prev == null)
                {
                    break;
                }

                // Prev is relative to the header as well, so m_PDFOffset is added.
                int offset = (int)((NumericObject)prev).Val;
                m_stm.Seek(offset + m_PDFOffset, SeekOrigin.Begin);

                // The older trailer is kept only to find the next Prev link.
                trailer = ReadXrefSection();
            }
        }

        /// <summary>
        /// Resolves an IndirectRef by walking the xref: for each direct, in-use entry it reads the
        /// object number at that offset until one matches. The stream position is restored before
        /// returning. Any other object is returned unchanged, and null is returned when Xref is
        /// null or nothing matches.
        /// </summary>
        private PDFObject GetPossibleIndirectObject(PDFObject obj)
        {
            if (obj is IndirectRef)
            {
                long pos = m_stm.Position;

                PDFObject item = null;
                // The loop stops early once item is set; a null Xref skips the scan entirely.
                for (int i = 0; m_document.Xref != null && i < m_document.Xref.Length && item == null; i += 2)
                {
                    int offset = m_document.Xref[i];
                    // A positive first slot with a second slot of 0 or less marks an object stored
                    // directly in the file. Free entries hold -1, and entries inside object
                    // streams carry their parent's number in the second slot.
                    if (offset > 0 && ((m_document.Xref[i + 1]) <= 0))
                    {
                        m_stm.Seek(offset, SeekOrigin.Begin);
                        PDFObject subItem = null;

                        subItem = ReadBlock();
                        if (subItem == null || subItem.ObjType != PDFObject.ObjectType.Numeric)
                        {
                            throw new Exception("Object Number expected");
                        }
                        int objectNumber = (int)((NumericObject)subItem).Val;

                        if (objectNumber == ((IndirectRef)obj).ObjNo)
                        {
                            subItem = ReadBlock();
                            if (subItem == null || subItem.ObjType != PDFObject.ObjectType.Numeric)
                            {
                                throw new Exception("Generation number expected");
                            }
                            int generationNumber = (int)((NumericObject)subItem).Val;

                            if (generationNumber == ((IndirectRef)obj).GenerationNo)
                            {
                                subItem = ReadBlock();
                                if (subItem == null || subItem.ObjType != PDFObject.ObjectType.Ident)
                                {
                                    throw new Exception("String 'obj' expected");
                                }

                                Logger.Debug("Reading object " + objectNumber + " " + generationNumber);

                                subItem = ReadBlock();
                                // Handles a dictionary the same way ReadDictionary(PDFObject, int,
                                // int) does: it registers font dictionaries and turns the
                                // dictionary into a StreamObject when a "stream" keyword follows.
                                if (subItem.ObjType == PDFObject.ObjectType.Dictionary)
                                {
                                    NameObject objNameType = null;
                                    PDFObject objType = ((DictionaryObject)subItem).GetValue("Type");
                                    if (objType != null)
                                    {
                                        // Type may itself be a reference; the loop resolves it
                                        // until it reaches a non-reference value or null.
                                        while (objType != null && objType.ObjType == PDFObject.ObjectType.IndirectReference)
                                        {
                                            objType = m_document.GetPdfObject(objType);
                                        }
                                        if (objType != null && objType.ObjType == PDFObject.ObjectType.Name)
                                        {
                                            objNameType = (NameObject)objType;
                                        }
                                    }

                                    if (objNameType != null && objNameType.Val == "Font")
                                    {
                                        NameObject subtype = (NameObject)((DictionaryObject)subItem).GetValue("Subtype");
                                        // BaseFont may be indirect, so this recurses; the
                                        // recursion saves and restores the stream position itself.
                                        NameObject baseFont = (NameObject)GetPossibleIndirectObject(((DictionaryObject)subItem).GetValue("BaseFont"));
                                        if (subtype != null && baseFont != null)
                                        {
                                            // Only fonts with both Subtype and BaseFont go into
                                            // the map, keyed by object and generation number.
                                            m_document.FontMap.Add(PDFFont.GenerateKey(objectNumber, generationNumber), subItem);
                                        }
                                    }
                                    int posTempForStreamCheck = (int)m_stm.Position;
                                    PDFObject stmObj = ReadBlock();
                                    if (stmObj.ObjType == PDFObject.ObjectType.Ident && ((IdentObject)stmObj).value == "stream")
                                    {
                                        // Consumes the end-of-line after "stream" by reading up to
                                        // two bytes. For "stream\r\n" or "stream\n" it stops after
                                        // the LF. For "stream\r" followed by data, the second byte
                                        // is not LF, so it steps back and the data starts right
                                        // after the CR.
                                        int tempCarriage = m_stm.ReadByte();
                                        if (tempCarriage != '\n')
                                        {
                                            tempCarriage = m_stm.ReadByte();
                                        }
                                        if (tempCarriage != '\n')
                                        {
                                            m_stm.Seek(-1, SeekOrigin.Current);
                                        }
                                        // Only the offset where the data starts is recorded here;
                                        // ReadStreamData loads the bytes later.
                                        subItem = new StreamObject((int)m_stm.Position, objectNumber, generationNumber, (DictionaryObject)subItem);
                                    }
                                    else
                                    {
                                        // Not a stream, so the look-ahead token (such as endobj)
                                        // is put back.
                                        m_stm.Seek(posTempForStreamCheck, SeekOrigin.Begin);
                                    }
                                }
                                item = subItem;
                            }
                        }
                    }
                }

                // Restores the caller's position, since this lookup can run in the middle of
                // another parse.
                m_stm.Seek(pos, SeekOrigin.Begin);
                return item;
            }
            return obj;
        }

        /// <summary>
        /// Returns true only when lastXrefPos holds "N G obj" followed by a stream whose Type is
        /// XRef. In that case the work is delegated to ReadXRefStreamObject, which follows Prev
        /// recursively. A wrong shape returns false, so the caller can try a classic table;
        /// exceptions are wrapped as CorruptedDataException.
        /// </summary>
        private bool ReadXRefStream(int lastXrefPos)
        {
            Logger.Debug(string.Format("ReadXRefStream called for last XRef position {0}.", lastXrefPos));

            int nextObjNo;
            int nextGenNo;
            int objNo = 0;

            try
            {
                m_stm.Seek(lastXrefPos, SeekOrigin.Begin);

                PDFObject objItem = ReadBlock();
                if (objItem != null && objItem.ObjType == PDFObject.ObjectType.Numeric)
                {
                    // objNo keeps the xref stream's own number so its slot can be marked below.
                    nextObjNo = (int)((NumericObject)objItem).Val; objNo = nextObjNo;
                }
                else
                {
                    return false;
                }
                objItem = ReadBlock();
                if (objItem != null && objItem.ObjType == PDFObject.ObjectType.Numeric)
                {
                    nextGenNo = (int)((NumericObject)objItem).Val;
                }
                else
                {
                    return false;
                }
                objItem = ReadBlock();
                if (objItem == null || objItem.ObjType != PDFObject.ObjectType.Ident || ((IdentObject)objItem).value != "obj")
                {
                    return false;
                }

                objItem = NewStreamObject(nextObjNo, nextGenNo);
                if (objItem != null && objItem.ObjType == PDFObject.ObjectType.Stream)
                {
                    StreamObject stmItem = (StreamObject)objItem;
                    PDFObject type = stmItem.StreamDictionary.GetValue("Type");
                    if (type != null && type.ObjType == PDFObject.ObjectType.Name && ((NameObject)type).Val == "XRef")
                    {
                        Logger.Debug(string.Format("Found XRefStream object (ObjNo={0}).", objNo));

                        // Slot 2n belongs to object n. Setting it to -1 makes the xref stream look
                        // free, so later entries do not fill it and ReadObjects does not load it
                        // as a normal object. It is set only if the table already reaches that
                        // far.
                        objNo = objNo * 2;
                        if (objNo < m_document.Xref.Length)
                        {
                            m_document.Xref[objNo] = -1;
                        }

                        // The result of the whole Prev chain is passed back up.
                        return ReadXRefStreamObject(stmItem);
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                throw new CorruptedDataException("Xref stream", ex);
            }
        }

        /// <summary>
        /// Decodes one cross-reference stream. It reads Size, Index, W and Prev, decompresses the
        /// data, and unpacks fixed-width entries into the two-slot xref and into ObjStmMark. It
        /// then continues with the Prev stream, if there is one.
        /// </summary>
        private bool ReadXRefStreamObject(StreamObject stream)
        {
            // Only the first, newest stream dictionary becomes the trailer; older ones in the Prev
            // chain do not replace it.
            if (m_document.TrailerDictionary == null)
            {
                m_document.TrailerDictionary = stream.StreamDictionary;
            }

            int length = 0;
            int size = 0;

            PDFObject item = stream.StreamDictionary.GetValue("Length");
            if (item != null && item.ObjType == PDFObject.ObjectType.Numeric)
            {
                length = (int)((NumericObject)item).Val;
            }
            item = stream.StreamDictionary.GetValue("Size");
            if (item != null && item.ObjType == PDFObject.ObjectType.Numeric)
            {
                size = (int)((NumericObject)item).Val;
            }

            item = stream.StreamDictionary.GetValue("Index");
            ArrayObject index;
            if (item == null)
            {
                // Without Index, one subsection covers objects 0 to Size-1.
                index = new ArrayObject(new PDFObject[] { new NumericObject() { Val = 0 }, new NumericObject() { Val = size } });
            }
            else
            {
                index = (ArrayObject)item;
            }

            ArrayObject _w = new ArrayObject();
            item = stream.StreamDictionary.GetValue("W");
            if (item != null)
            {
                _w = (ArrayObject)item;
            }

            // -1 means there is no older section to follow.
            int prev = -1;
            item = stream.StreamDictionary.GetValue("Prev");
            if (item != null)
            {
                prev = (int)((NumericObject)item).Val;
            }

            // Two int slots per object number.
            m_document.Xref.ChangeSize(size * 2);

            if (m_document.ObjStmMark == null)
            {
                // ObjStmMark maps an object stream number to a table of the indexes needed from
                // it; ReadObjects consumes it.
                m_document.ObjStmMark = new Hashtable();
            }

            // Raw bytes are loaded and then decompressed. Under the PDF standard, cross-reference
            // streams are not encrypted, so there is no decryption step.
            ReadStreamData(stream);
            byte[] b = PDFDecompressor.DecompressObject(stream, length);
            int ptr = 0;

            int[] W = new int[3];
            long entrySize = 0;

            // W gives the byte width of the three fields, and their sum is the size of one entry.
            // Example: W = [1 2 1] gives 4 bytes per entry.
            for (int j = 0; j < 3; j++)
            {
                W[j] = (int)((NumericObject)_w[j]).Val;
                if (W[j] < 0)
                {
                    throw new Exception("Invalid cross-reference stream field width.");
                }
                entrySize += W[j];
            }
            // All-zero widths would never move ptr forward, so they are rejected.
            if (entrySize <= 0)
            {
                throw new Exception("Invalid cross-reference stream field width.");
            }

            ArrayObject idx = index;

            for (int j = 0; j < idx.Count; j += 2)
            {
                int start = (int)((NumericObject)idx[j]).Val;
                int len = (int)((NumericObject)idx[j + 1]).Val;
                // The subsection must fit into the bytes left. Example: with 100 bytes left and
                // 4-byte entries, len can be at most 25.
                if (start < 0 || len < 0 || len > (b.Length - ptr) / entrySize)
                {
                    throw new Exception("Invalid cross-reference stream subsection.");
                }
                Logger.Debug(string.Format("Reading subsection with start index {0}, length {1}.", start, len));
                    
                // Makes sure the table covers the last object number of this subsection.
                m_document.Xref.ChangeSize((start + len) * 2);

                while (len-- > 0)
                {
                    // A zero width for the first field leaves the type at 1, meaning an ordinary
                    // in-file object.
                    int field1 = 1;
                    if (W[0] > 0)
                    {
                        field1 = 0;
                        for (int k = 0; k < W[0]; k++)
                        {
                            // Fields are big-endian. Example: the bytes 0x01 0x2C in a 2-byte
                            // field give 1*256 + 44 = 300.
                            field1 = (field1 << 8) + (b[ptr++] & 0xff);
                        }
                    }
                    int field2 = 0;
                    for (int k = 0; k < W[1]; k++)
                    {
                        field2 = (field2 << 8) + (b[ptr++] & 0xff);
                    }
                    int field3 = 0;
                    for (int k = 0; k < W[2]; k++)
                    {
                        field3 = (field3 << 8) + (b[ptr++] & 0xff);
                    }
                    // start is the current object number, so its pair of slots starts at start*2.
                    int baseInArray = start * 2;
                    // Check if the Xref was not previously filled
                    if (m_document.Xref[baseInArray] == 0 && m_document.Xref[baseInArray + 1] == 0)
                    {
                        switch (field1)
                        {
                            case 0:
                                Logger.Debug(string.Format("Found 'Type 0' XRef entry: ObjNo={0}, NextFreeObjNo={1}, ObjGen={2}.", start, field2, field3));
                                
                                // Type 0 is a free object and is stored as -1 so readers skip it.
                                m_document.Xref[baseInArray] = -1;
                                break;
                            case 1:
                                Logger.Debug(string.Format("Found 'Type 1' XRef entry: ObjNo={0}, Offset={1}, ObjGen={2}.", start, field2, field3));
                                
                                // Type 1 stores the byte offset; the second slot stays 0, marking
                                // a direct object.
                                m_document.Xref[baseInArray] = field2;
                                break;
                            case 2:
                                Logger.Debug(string.Format("Found 'Type 2' XRef entry: ObjNo={0}, ParentStreamObjNo={1}, Index={2}.", start, field2, field3));
                                
                                // Type 2 stores the index inside the object stream in the first
                                // slot and the object stream number in the second slot. The index
                                // is also recorded in ObjStmMark so ReadObjStm extracts only
                                // marked objects.
                                m_document.Xref[baseInArray] = field3;
                                m_document.Xref[baseInArray + 1] = field2;
                                Hashtable intHolder = (Hashtable)m_document.ObjStmMark[field2];
                                if (intHolder == null)
                                {
                                    intHolder = new Hashtable();
                                    intHolder[field3] = 1;
                                    m_document.ObjStmMark[field2] = intHolder;
                                }
                                else
                                {
                                    intHolder[field3] = 1;
                                }
                                break;
                            default:
                                Logger.Debug(string.Format("Found unsupported XRef entry: Type={0}, ObjNo={1}, Field2={2}, Field3={3}.", field1, start, field2, field3));
                                break;
                        }
                    }
                    else
                    {
                        // The slot was already filled by a newer section or marked by
                        // ReadXRefStream, so the newer information is kept.
                        Logger.Debug(string.Format("Ignoring XRef entry for ObjNo={0} (Type={1}, Field2={2}, Field3={3}).", start, field1, field2, field3));
                    }
                    start++;
                }
            }
            if (prev == -1)
            {
                return true;
            }
            // Continues with the older cross-reference stream at the Prev offset.
            return ReadXRefStream(prev);
        }

        /// <summary>
        /// Reads the next token. If it is a dictionary followed by "stream", it returns a
        /// StreamObject whose offset is the first data byte. Otherwise it returns the token itself.
        /// An identifier other than "stream" after the dictionary stays consumed; any other token
        /// is put back.
        /// </summary>
        private PDFObject NewStreamObject(int objNo, int genNo)
        {
            PDFObject obj = ReadBlock();

            if (obj != null && obj.ObjType == PDFObject.ObjectType.Dictionary)
            {
                DictionaryObject dicItem = (DictionaryObject)obj;
                int posTempForStreamCheck = (int)m_stm.Position;
                PDFObject stmObj = ReadBlock();
                if (stmObj != null && stmObj.ObjType == PDFObject.ObjectType.Ident)
                {
                    if (((IdentObject)stmObj).value == "stream")
                    {
                        int tempCarriage = m_stm.ReadByte();
                        // Skips every CR and LF after the keyword. Example: "stream\r\n" leaves
                        // the position on the first byte after the LF.
                        while (tempCarriage == 10 || tempCarriage == 13)
                        {
                            if (m_stm.Position >= m_stm.Length)
                            {
                                break;
                            }
                            tempCarriage = m_stm.ReadByte();
                        }
                        // The loop read one byte past the line ending, so this steps back onto the
                        // data start.
                        m_stm.Seek(-1, SeekOrigin.Current);
                        return new StreamObject((int)m_stm.Position, objNo, genNo, dicItem);
                    }
                }
                else
                {
                    m_stm.Seek(posTempForStreamCheck, SeekOrigin.Begin);
                }
            }
            return obj;
        }

        /// <summary>
        /// Loads a stream's raw bytes into Content, starting at its recorded offset. The length
        /// comes from the document and is clipped to the bytes left in the file. Example: Length
        /// 500 at offset 9800 in a 10000-byte file reads 200 bytes.
        /// </summary>
        private void ReadStreamData(StreamObject stream)
        {
            // read the raw stream data from the file
            int length = m_document.GetStreamLength(stream);
            int pos = stream.Offset;
            long available = Math.Max(0L, m_stm.Length - pos);
            if (length > available)
            {
                length = (int)available;
            }
            m_stm.Seek(pos, SeekOrigin.Begin);
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++)
            {
                data[i] = (byte)m_stm.ReadByte();
            }
            stream.Content = data;
        }

        /// <summary>
        /// Method to read the xref section of the operator
        /// </summary>
        private DictionaryObject ReadXrefSection()
        {
            DictionaryObject newTrailer = null;
            PDFObject item = null;

            try
            {
                // Saved so the position can be restored if the line is not "xref".
                long readPosition = m_stm.Position;
                if (!ReadLine().Contains("xref"))
                {
                    // Only one search for "xref" is allowed per reader; a later section that also
                    // misses the keyword fails.
                    if (m_trailerFound)
                    {
                        throw new Exception("Trailer exist");
                    }
                    else
                    {
                        m_stm.Position = readPosition;
                        Logger.Info("Try to applay a tolerance");
                        // Backs up 3000 bytes, or to the start of the file, then scans at most
                        // TOLERANCE_INTERVAL bytes for the first "xref". Example: a position of
                        // 10000 scans from 7000 to at most 13000.
                        if (readPosition > 3000)
                        {
                            m_stm.Seek(-3000, SeekOrigin.Current);
                        }
                        else
                        {
                            m_stm.Seek(0, SeekOrigin.Begin);
                        }
                        if (m_stm.Position > m_stm.Length)
                        {
                            m_stm.Seek(-3000, SeekOrigin.End);
                        }
                        int nbBytes = (int)Math.Min(m_stm.Length - m_stm.Position, TOLERANCE_INTERVAL);
                        byte[] bin = new byte[nbBytes];
                        m_stm.Read(bin, 0, nbBytes);
                        int r = StringUtils.BytesToString(bin).IndexOf("xref");
                        if (r > -1)
                        {
                            // Moves from the end of the read block back to the match. Example:
                            // reading 6000 bytes from 7000 and finding "xref" at index 2950 gives
                            // diff = -3050, which lands on 13000 - 3050 = 9950.
                            long diff = r - nbBytes;
                            m_stm.Seek(diff, SeekOrigin.Current);
                            // Records that the search was used; ReadPdf then takes the fallback
                            // path even if this section parses.
                            m_trailerFound = true;
                            // Consumes the rest of the "xref" line.
                            ReadLine();
                        }
                        else
                        {
                            throw new Exception("The tolerance applied didn't find any xrefs!");
                        }
                    }
                }

                // Each subsection is "first count" followed by count entries of "offset generation
                // n|f". The loop ends when the "trailer" keyword appears.
                while (true)
                {
                    item = ReadBlock();
                    if ((item.ObjType == PDFObject.ObjectType.Ident) && (((IdentObject)item).value == TRAILING_STRING))
                    {
                        break;
                    }
                    if (item.ObjType != PDFObject.ObjectType.Numeric)
                    {
                        throw new Exception("Object Number is not a numeric type!");
                    }
                    
                    int objectNumber = (int)((NumericObject)item).Val;
                    
                    item = ReadBlock();

                    if (item.ObjType != PDFObject.ObjectType.Numeric)
                    {
                        throw new Exception("Number of entries is not a numeric type!");
                    }

                    int numberOfEntries = (int)((NumericObject)item).Val;
                    // Every entry needs at least one byte, so a count larger than the bytes left
                    // cannot be valid.
                    if (objectNumber < 0 || numberOfEntries < 0 || numberOfEntries > m_stm.Length - m_stm.Position)
                    {
                        throw new Exception("Invalid cross-reference subsection.");
                    }
                    // Example: the subsection header "10 3" needs slots up to (10 + 3) * 2 = 26.
                    m_document.Xref.ChangeSize((objectNumber + numberOfEntries) * 2);

                    for (int i = objectNumber; i < (objectNumber + numberOfEntries); i++)
                    {
                        item = ReadBlock();
                        if (item.ObjType != PDFObject.ObjectType.Numeric)
                        {
                            throw new Exception("First entry in cross-reference section is not a numeric type!");
                        }

                        bool externalObject = false;
                        // An offset beyond the Int32 range cannot be stored in an int slot, so the
                        // entry is treated like a free one.
                        if ((long)((NumericObject)item).Val > Int32.MaxValue)
                        {
                            externalObject = true;
                        }

                        int offset = (int)((NumericObject)item).Val;

                        item = ReadBlock();
                        if (item.ObjType != PDFObject.ObjectType.Numeric)
                        {
                            throw new Exception("Second entry in cross-reference section is not a numeric type!");
                        }
                        int generation = (int)((NumericObject)item).Val;

                        item = ReadBlock();
                        if (item.ObjType != PDFObject.ObjectType.Ident)
                        {
                            throw new Exception("Literal keyword missing");
                        }
                        string keyword = ((IdentObject)item).value;
                        // Object i owns slots i*2 and i*2+1.
                        int valueArray = i * 2;
                        if ((keyword == "n") && !externalObject)
                        {
                            // Check if the Xref was not previously filled
                            if (m_document.Xref[valueArray] == 0 && m_document.Xref[valueArray + 1] == 0)
                            {
                                // The table is read newest first, so an already filled slot keeps
                                // the newer value.
                                m_document.Xref[valueArray] = offset;
                            }
                        }
                        else if (externalObject || (keyword == "f"))
                        {
                            // Check if the Xref was not previously filled
                            if (m_document.Xref[valueArray] == 0 && m_document.Xref[valueArray + 1] == 0)
                            {
                                m_document.Xref[valueArray] = -1;
                            }
                        }
                        else
                        {
                            throw new Exception("Invalid literal keyword.");
                        }
                    }
                }

                if ((item.ObjType == PDFObject.ObjectType.Ident) && (((IdentObject)item).value == TRAILING_STRING))
                {
                    newTrailer = ReadTrailerDictionary();
                }

                // The trailer's Size fixes the final table length; if Size is missing, this throws
                // and the error is wrapped below.
                int size = (int)((NumericObject)newTrailer.GetValue("Size")).Val;
                m_document.Xref.ChangeSize(size * 2);
                return newTrailer;
            }
            catch (Exception ex)
            {
                throw new CorruptedDataException("Xref section", ex);
            }
        }

        /// <summary>
        /// Reads bytes up to the next CR or LF and steps back, so the terminator is left as the
        /// next byte. ReadObjectsWithoutXref relies on this to detect when a call made no progress.
        /// </summary>
        private string ReadLine()
        {
            int ch = m_stm.ReadByte();
            StringBuilder buffer = new StringBuilder();
            while (ch != '\n' && ch != '\r')
            {
                buffer.Append((char)ch);
                if (m_stm.Position >= m_stm.Length)
                {
                    break;
                }
                // The cast turns -1 at end of stream into a large value, so the Position check
                // above is what ends the loop there.
                ch = (UInt16)m_stm.ReadByte();
            }
            m_stm.Seek(-1, SeekOrigin.Current);

            return buffer.ToString();
        }
        /// <summary>
        /// Method to read the trailer dictionary after the xref section
        /// </summary>
        private DictionaryObject ReadTrailerDictionary()
        {
            /*
             * trailer
             * << dictionary
            */
            try
            {
                PDFObject item;
                item = ReadBlock();
                if (item.ObjType != PDFObject.ObjectType.Dictionary)
                {
                    throw new CorruptedDataException("PDF trailer dictionary", null);
                }
                return (DictionaryObject)item;
            }
            catch (Exception ex)
            {
                throw new CorruptedDataException("PDF trailer", ex);
            }
        }


        /// <summary>
        /// Method to read dictionary elements
        /// </summary>
        private PDFObject ReadDictionary(PDFObject item, int objNumber, int genNumber)
        {
            NameObject objNameType = null;
            PDFObject objType = ((DictionaryObject)item).GetValue("Type");
            if (objType != null)
            {
                // Type may be indirect; GetPdfObject is applied until a non-reference value or
                // null is reached.
                while (objType != null && objType.ObjType == PDFObject.ObjectType.IndirectReference)
                {
                    objType = m_document.GetPdfObject(objType);
                }
                if (objType != null && objType.ObjType == PDFObject.ObjectType.Name)
                {
                    objNameType = (NameObject)objType;
                }
            }

            if (objNameType != null && objNameType.Val == "Font")
            {
                // Subtype is cast directly, while BaseFont may be a reference and is resolved
                // through the xref scan.
                NameObject subtype = (NameObject)((DictionaryObject)item).GetValue("Subtype");
                NameObject baseFont = (NameObject)GetPossibleIndirectObject(((DictionaryObject)item).GetValue("BaseFont"));
                if (subtype != null && baseFont != null)
                {
                    m_document.FontMap.Add(PDFFont.GenerateKey(objNumber, genNumber), item);
                }
            }

            int posTempForStreamCheck = (int)m_stm.Position;
            PDFObject stmObj = ReadBlock();

            if (stmObj.ObjType == PDFObject.ObjectType.Ident && ((IdentObject)stmObj).value == "stream")
            {
                // Consumes at most two bytes of line ending. "\r\n" and "\n" are both skipped, and
                // after a lone CR it steps back onto the data.
                int tempCarriage = m_stm.ReadByte();
                if (tempCarriage != '\n')
                {
                    tempCarriage = m_stm.ReadByte();
                }
                if (tempCarriage != '\n')
                {
                    m_stm.Seek(-1, SeekOrigin.Current);
                }
                item = new StreamObject((int)m_stm.Position, objNumber, genNumber, (DictionaryObject)item);
            }
            else
            {
                // Not a stream, so the look-ahead token is put back for the caller.
                m_stm.Seek(posTempForStreamCheck, SeekOrigin.Begin);
            }

            return item;
        }

        /// <summary>
        /// Extracts objects from a compressed object stream. It decrypts and decompresses the
        /// stream, parses N pairs of object number and relative offset from the start, then parses
        /// only the indexes marked in map and stores each one at Objects[objectNumber].
        /// </summary>
        private void ReadObjStm(StreamObject stream, Hashtable map)
        {
            int first = (int)((NumericObject)stream.StreamDictionary.GetValue("First")).Val;
            int n = (int)((NumericObject)stream.StreamDictionary.GetValue("N")).Val;
            // Length may be an indirect reference, so it is resolved through the document.
            int length = (int)Document.ResolvePdfObject<NumericObject>(stream.StreamDictionary.GetValue("Length")).Val;

            ReadEncryptedStream(stream);

            byte[] objStmData = PDFDecompressor.DecompressObject(stream, length);
            // Each header pair needs bytes, so N cannot exceed the decompressed size.
            if (n < 0 || n > objStmData.Length)
            {
                throw new IOException("Object stream cannot be read.");
            }

            MemoryStream inMemoryCopy = new MemoryStream(objStmData);

            // The shared reader is pointed at the decompressed bytes so ReadBlock and
            // NewStreamObject parse them. The finally block restores the file stream even when
            // parsing fails.
            Stream oldStm = m_stm;
            m_stm = inMemoryCopy;

            m_stm.Seek(0, SeekOrigin.Begin);
            try
            {
                int[] address = new int[n];
                int[] objNumber = new int[n];
                PDFObject po = null;
                for (int k = 0; k < n; k++)
                {
                    po = ReadBlock();
                    if (po == null || po.ObjType != PDFObject.ObjectType.Numeric)
                    {
                        throw new IOException("Object stream cannot be read.");
                    }
                    objNumber[k] = (int)((NumericObject)po).Val;
                    po = ReadBlock();
                    if (po == null || po.ObjType != PDFObject.ObjectType.Numeric)
                    {
                        throw new IOException("Object stream cannot be read.");
                    }
                    // Offsets in the header are relative to First. Example: First = 40 with the
                    // header "12 0 13 25" puts object 12 at 40 and object 13 at 65.
                    address[k] = (int)((NumericObject)po).Val + first;
                }
                for (int k = 0; k < n; k++)
                {
                    // Map keys are the type-2 indexes recorded from the xref stream, so unmarked
                    // objects in the stream are skipped.
                    if (map.ContainsKey(k))
                    {
                        m_stm.Seek(address[k], SeekOrigin.Begin);
                        // Objects inside object streams have generation 0, so no real numbers are
                        // needed for the StreamObject case.
                        po = NewStreamObject(0, 0);
                        // Stored by object number, which requires Objects to be long enough;
                        // ReadObjects sizes it from the xref.
                        m_document.Objects[objNumber[k]] = po;
                        
                        if (po.ObjType == PDFObject.ObjectType.Dictionary && ((DictionaryObject)po).GetValue("Type") != null)
                        {
                            // Errors in font detection, such as a Type that is not a Name, are
                            // swallowed so one object does not stop the rest of the stream.
                            try
                            {
                                if (((NameObject)((DictionaryObject)po).GetValue("Type")).Val == "Font")
                                {
                                    NameObject subtype = (NameObject)((DictionaryObject)po).GetValue("Subtype");
                                    NameObject baseFont = (NameObject)GetPossibleIndirectObject(((DictionaryObject)po).GetValue("BaseFont"));
                                    if (subtype != null && baseFont != null)
                                    {
                                        m_document.FontMap.Add(PDFFont.GenerateKey(objNumber[k], 0), po);
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            finally
            {
                m_stm = oldStm;
            }
        }

        /// <summary>
        /// Puts the extended object's bytes in front of the stream's own bytes. Example: 10
        /// extended bytes and 20 own bytes give 30 bytes, with the extended bytes first. The own
        /// part is clipped to the declared length.
        /// </summary>
        private void AppendExtendedObjData(StreamObject stream, PDFObject extendedObject)
        {
            byte[] extendedData = extendedObject.Content;
            int streamLength = Math.Min(m_document.GetStreamLength(stream), stream.Content.Length);
            int extScreamLength = extendedData.Length;
            byte[] data = new byte[streamLength + extScreamLength];

            for (int i = 0; i < extScreamLength; i++)
            {
                data[i] = extendedData[i];
            }
            for (int i = 0; i < streamLength; i++)
            {
                data[extScreamLength + i] = stream.Content[i];
            }

            stream.Content = data;
        }

        /// <summary>
        /// Loads the stream's raw bytes and, once a decrypter exists, decrypts them with the key
        /// for that object's number and generation.
        /// </summary>
        private void ReadEncryptedStream(PDFObject _obj)
        {
            StreamObject Obj = _obj as StreamObject;
            ReadStreamData(Obj);
            if (m_Decrypter != null)
            {
                m_Decrypter.UpdateObjKey(Obj.ObjNum, Obj.ObjGen);
                Obj.Content = m_Decrypter.DecryptByteArray(Obj.Content);
            }
        }

        /// <summary>
        /// Accepts the current trailer if it has Root. Otherwise it loads the whole file, rejects
        /// it if "%PDF-" is absent, and tries every "trailer" keyword from last to first until one
        /// is followed by a dictionary with Root.
        /// </summary>
        private void CheckTrailerIntegrity()
        {
            try
            {
                if (m_document.TrailerDictionary == null || m_document.TrailerDictionary.GetValue("Root") == null)
                {
                    m_stm.Seek(0, SeekOrigin.Begin);
                    byte[] puffer = new byte[m_stm.Length];
                    m_stm.Read(puffer, 0, (int)m_stm.Length);
                    string line = StringUtils.BytesToString(puffer);
                    if (!line.Contains(HEADER_STRING))
                    {
                        throw new InvalidInputFormatException("Not a PDF file");
                    }
                    List<int> trailerPos = new List<int>();
                    int pos = 0;
                    do
                    {
                        // The search starts one past the previous match, so each occurrence is
                        // listed once.
                        pos = line.IndexOf(TRAILING_STRING, pos + 1);

                        if (pos != -1)
                        {
                            trailerPos.Add(pos);
                        }
                    } while (pos != -1);

                    m_trailerFound = false;

                    // Going from the end finds the newest trailer first.
                    for (int i = trailerPos.Count - 1; i >= 0 && !m_trailerFound; i--)
                    {
                        m_stm.Seek(trailerPos[i] + TRAILING_STRING.Length, SeekOrigin.Begin);
                        try
                        {
                            m_document.TrailerDictionary = ReadTrailerDictionary();
                        }
                        catch (Exception ex)
                        {
                            // A trailer that cannot be parsed is reported and skipped; the
                            // previous TrailerDictionary value stays in place.
                            ErrorHandler.ReportError(ex);
                            continue;
                        }
                        if (m_document.TrailerDictionary.GetValue("Root") != null)
                        {
                            m_trailerFound = true;
                        }
                    }
                    if (!m_trailerFound)
                    {
                        // No trailer with Root was found, which ends the read as corrupted data.
                        throw new Exception("Trailer not found");
                    }
                }
            }
            catch (InvalidInputFormatException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new CorruptedDataException("PDF Trailer", ex);
            }
        }

        /// <summary>
        /// Xref-driven object loading. It sizes Objects to one slot per object number, parses each
        /// direct object at its offset, expands object streams marked in ObjStmMark, drops the
        /// xref, and then loads all stream contents.
        /// </summary>
        private void ReadObjects()
        {
            try
            {
                // One null per object number, so Objects[n] lines up with slots 2n and 2n+1.
                for (int cpt = 0; cpt < m_document.Xref.Length / 2; cpt++)
                {
                    m_document.Objects.Add(null);
                }
                for (int i = 0; i < m_document.Xref.Length; i += 2)
                {
                    int offset = m_document.Xref[i];
                    // Only direct, in-use entries are read here; objects inside object streams
                    // wait for ReadObjStm.
                    if (offset > 0 && ((m_document.Xref[i + 1]) <= 0))
                    {
                        // xref offsets are relative to the header, so m_PDFOffset is added.
                        m_stm.Seek(offset + m_PDFOffset, SeekOrigin.Begin);
                        PDFObject item = null;

                        item = ReadBlock();
                        if (item == null || item.ObjType != PDFObject.ObjectType.Numeric)
                        {
                            ErrorHandler.ReportError(new Exception("Invalid cross reference table entry: object number expected. Document may not process correctly."));
                            throw new InvalidDataException("Invalid cross reference table entry: object number expected. Document may not process correctly.");
                        }
                        int objectNumber = (int)((NumericObject)item).Val;

                        item = ReadBlock();
                        if (item == null || item.ObjType != PDFObject.ObjectType.Numeric)
                        {
                            ErrorHandler.ReportError(new Exception("Invalid cross reference table entry: generation number expected. Document may not process correctly."));
                            throw new InvalidDataException("Invalid cross reference table entry: object number expected. Document may not process correctly.");
                        }
                        int generationNumber = (int)((NumericObject)item).Val;
                        try
                        {
                            /* 	obj 
                             * 	dictionary
                             *      stream...endstream or null or array or string
                             *   endobj
                            */
                            item = ReadBlock();
                            if (item == null || item.ObjType != PDFObject.ObjectType.Ident)
                            {
                                throw new Exception("String 'obj' expected");
                            }

                            Logger.Debug("Reading object " + objectNumber + " " + generationNumber);

                            item = ReadBlock();
                            if (item.ObjType == PDFObject.ObjectType.Dictionary)
                            {
                                item = ReadDictionary(item, objectNumber, generationNumber);
                            }

                            item.InitialObjNo = objectNumber;
                            item.InitialGenNo = generationNumber;
                            // Stored under the number the xref lists for this slot (i/2), not the
                            // number read from the file. Example: i = 24 stores into Objects[12].
                            m_document.Objects[i / 2] = item;
                            // If this is the encryption dictionary, the decrypter is created now,
                            // before any stream data is read.
                            HandleEncryptionKeyFile(objectNumber, generationNumber, item);
                        }
                        catch (Exception ex)
                        {
                            throw new UnexpectedErrorException("Reading PDF object (" + objectNumber + ", " + generationNumber + ")", ex); ;
                        }
                    }
                }

                // Runs after all direct objects are read, because the container streams must
                // already be in Objects.
                if (m_document.ObjStmMark != null) // Object Stream process
                {
                    foreach (DictionaryEntry entry in m_document.ObjStmMark)
                    {
                        int key = (int)entry.Key;
                        Hashtable map = (Hashtable)entry.Value;
                        ReadObjStm((StreamObject)m_document.Objects[key], map);
                        // The container's objects now have their own slots, so the container
                        // itself is dropped.
                        m_document.Objects[key] = null;
                    }

                    m_document.ObjStmMark = null;
                }

                // After this, GetPossibleIndirectObject can no longer resolve references and
                // returns null.
                m_document.Xref = null;   // Dispose of cross-reference table

                // Streams are loaded last so the decrypter exists even if the Encrypt object
                // appears late in the table.
                ReadStreamForEachObject();
            }
            catch (ConversionException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new CorruptedDataException("PDF object structure", ex);
            }
        }

        /// <summary>
        /// Fallback when no usable xref exists. It scans the file line by line for "N G obj"
        /// headers and parses each object that follows. Objects are then placed by object number,
        /// where a higher generation wins and, for equal generations, the later definition wins.
        /// Finally it loads the stream contents.
        /// </summary>
        private void ReadObjectsWithoutXref()
        {
            ArrayList j = new ArrayList();
            m_document.Objects = new List<PDFObject>();
            int recordedMaxI = 0;
            m_stm.Seek(0, SeekOrigin.Begin);
            long lastReadPosition = 0;
            while (m_stm.Position < m_stm.Length - 1)
            {
                // ReadLine leaves the terminator unread, so a blank line would return with no
                // progress. One byte is consumed to keep the scan moving.
                if (m_stm.Position <= lastReadPosition) 
                {
                    m_stm.ReadByte();
                }
                lastReadPosition = m_stm.Position;
                // Leading whitespace is removed so indented headers still split into their parts.
                string line = ReadLine().TrimStart();
                string[] splittedLine = line.Split(' ');

                int objectNumber = 0;
                int generationNumber = 0;

                // Example: "12 0 obj" and "12 0 obj<</Type/Page>>" both match; "12 0 R" does not.
                if (splittedLine.Length >= 3 && Int32.TryParse(splittedLine[0], out objectNumber) && Int32.TryParse(splittedLine[1], out generationNumber) && splittedLine[2].StartsWith("obj"))
                {
                    // When the header shares its line with content, the position is moved back to
                    // just after "obj", counting two spaces and three letters. Example: "12 0
                    // obj<<..." gives 2 + 1 + 5 = 8 bytes from the line start.
                    if (!splittedLine[2].Equals("obj") || splittedLine.Length > 3)
                    {
                       int diff = splittedLine[0].Length + splittedLine[1].Length + 5;
                       m_stm.Seek(lastReadPosition + diff, SeekOrigin.Begin);
                    }

                    // Tracks the highest object number so Objects can be sized once after the
                    // scan.
                    recordedMaxI = Math.Max(objectNumber, recordedMaxI);
                    PDFObject item = null;

                    try
                    {
                        item = ReadBlock();
                    }
                    catch (Exception e)
                    {
                        // An object that cannot be parsed is reported and skipped; the scan
                        // continues on the next line.
                        ErrorHandler.ReportError(e);
                        continue;
                    }
                    
                    if (item.ObjType == PDFObject.ObjectType.Dictionary)
                    {
                        item = ReadDictionary(item, objectNumber, generationNumber);
                    }

                    item.InitialObjNo = objectNumber;
                    item.InitialGenNo = generationNumber;
                    j.Add(item);

                    // m_encryptObj comes from ReadXref; if that step failed before a trailer was
                    // read, it is null here and no decrypter is built.
                    if (m_encryptObj != null && ((IndirectRef)m_encryptObj).ObjNo == objectNumber && ((IndirectRef)m_encryptObj).GenerationNo == generationNumber)
                    {
                        m_Decrypter = new PDFDecrypter(item, m_fileID);
                    }
                }
            }

            // recordedMaxI + 1 slots, so every recorded object number is a valid index.
            for (int i = 0; i <= recordedMaxI; i++)
            {
                m_document.Objects.Add(null);
            }

            foreach (PDFObject itemj in j)
            {
                // Example: with "5 0 obj" twice, the later definition replaces the earlier one.
                // With "5 1 obj" before "5 0 obj", generation 1 is kept.
                if (m_document.Objects[itemj.InitialObjNo] == null)
                {
                    m_document.Objects[itemj.InitialObjNo] = itemj;
                }
                else if (m_document.Objects[itemj.InitialObjNo].InitialGenNo <= itemj.InitialGenNo)
                {
                    m_document.Objects[itemj.InitialObjNo] = itemj;
                }
            }
            ReadStreamForEachObject();
            Logger.Debug("FallBack Reading objects complete.");
        }

        /// <summary>
        /// Creates the decrypter when the object just read is the one the trailer's Encrypt
        /// reference points to.
        /// </summary>
        private void HandleEncryptionKeyFile(int objNumber, int genNumber, PDFObject item)
        {
            if (m_encryptObj != null && ((IndirectRef)m_encryptObj).ObjNo == objNumber && ((IndirectRef)m_encryptObj).GenerationNo == genNumber)
            {
                m_Decrypter = new PDFDecrypter(item, m_fileID);
            }
        }

        /// <summary>
        /// For each StreamObject in Objects, it drops Metadata streams and, for all others, loads
        /// and decrypts the content and prepends any Extends data. A failure is stored on the
        /// object instead of stopping the loop.
        /// </summary>
        private void ReadStreamForEachObject()
        {
            for (int i = 0; i < m_document.Objects.Count; i++)
            {
                PDFObject obj = m_document.Objects[i];
                if (obj != null && obj.ObjType == PDFObject.ObjectType.Stream)
                {
                    try
                    {
                        PDFObject pDFObject = ((StreamObject)obj).StreamDictionary.GetValue("Type");
                        if (pDFObject != null && pDFObject is NameObject && ((NameObject)pDFObject).Val == "Metadata")
                        {
                            //We don't want to keep those objects as they might contain lots of memory and they don't contain page relevant content
                            m_document.Objects[i] = null;
                        }
                        else
                        {
                            ReadEncryptedStream(obj);
                            HandleExtendedStream(obj);
                            m_document.Objects[i] = obj;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception stays on the object so later consumers can see which
                        // stream failed; the other streams are still loaded.
                        obj.ObjectReadException = ex;
                    }
                }
            }
        }

        /// <summary>
        /// If the stream dictionary has an Extends reference to another stream, that stream's bytes
        /// are prepended. Its content is loaded first if it has not been read yet.
        /// </summary>
        private void HandleExtendedStream(PDFObject obj)
        {
            IndirectRef extendsObjRef = (IndirectRef)((StreamObject)obj).StreamDictionary.GetValue("Extends");
            if (extendsObjRef != null)
            {
                // The reference is resolved through the document, and a target that is not a
                // stream is ignored.
                StreamObject exendedObj = m_document.GetPdfObject(extendsObjRef) as StreamObject;

                if (exendedObj != null)
                {
                    if (exendedObj.Content == null)
                    {
                        ReadStreamData(exendedObj);
                    }
                    AppendExtendedObjData((StreamObject)obj, exendedObj);
                }
            }
        }

        /// <summary>
        /// pos is the absolute position of "startxref". The number after the keyword becomes
        /// m_xrefPos; a non-numeric token leaves m_xrefPos unchanged.
        /// </summary>
        private void ReadObjectTrailer(int pos)
        {
            m_stm.Seek(pos + START_XREF_STRING.Length, SeekOrigin.Begin);

            PDFObject item = null;
            try
            {
                item = ReadBlock();
                if (item.ObjType == PDFObject.ObjectType.Numeric)
                {
                    m_xrefPos = (int)((NumericObject)item).Val;
                }
            }
            catch
            {
                // Any parsing error here is replaced by a plain exception, which ReadFileTrailer
                // then wraps.
                throw new Exception("Invalid version");
            }
        }

        /// <summary>
        /// Central tokenizer: it returns the next PDF object at the current position, or null at
        /// end of stream or for a delimiter it does not start an object with. Digits are first
        /// tried as an "N G R" reference; otherwise they are read as a number, and any other text
        /// is read as an identifier such as obj, stream, true or null.
        /// </summary>
        public PDFObject ReadBlock()
        {
            PDFObject item = null;
            /* skip white space */
            char ch = (char)m_stm.ReadByte();

            while (StringUtils.WhiteSpace(ch))
            {
                // Running out of input while skipping whitespace yields null, which callers use as
                // an end marker.
                if (m_stm.Position >= m_stm.Length)
                {
                    return null;
                }
                ch = (char)m_stm.ReadByte();
            }

            if (StringUtils.Delimiter(ch))
            {
                switch (ch)
                {
                    case '[':
                        item = ReadArray(); 
                        break;
                    case '<':
                        // One byte of look-ahead separates "<<" (dictionary) from "<>" (empty
                        // string) and "<" followed by hex digits.
                        ch = (char)m_stm.ReadByte();
                        if (ch == '<')
                        {
                            // Get dictionary
                            item = ReadDictionary();
                        }
                        else if (ch == '>')
                        {
                            // Get empty string
                            item = new StringObject() { value = "" };
                        }
                        else
                        {
                            // Get Hexa string
                            m_stm.Seek(-1, SeekOrigin.Current);
                            item = ReadHexaString();
                        }
                        break;
                    case '(':
                        // Get the literal string
                        item = ReadLiteralString();
                        break;
                    case '/':
                        // Get a name
                        item = ReadName();
                        break;
                }
            }
            else
            {
                if ((ch >= '0') && (ch <= '9'))
                {
                    if (!m_Reference)
                    {
                        // ReadIndirectRef rewinds to the first digit when the pattern is not "N G
                        // R". Example: "595 842]" fails at ']' and is read as the number 595.
                        item = ReadIndirectRef();
                        if (item == null)
                        {
                            // Re-reads the first digit so the number branch below sees it and can
                            // step back onto it.
                            ch = (char)m_stm.ReadByte();
                        }
                        else
                        {
                            return item;
                        }
                    }
                }

                if (((ch >= '0') && (ch <= '9')) || (ch == '.') || (ch == '+') || (ch == '-'))
                {
                    // The first character is pushed back because ReadNumber starts by reading it,
                    // including a sign or a leading dot.
                    m_stm.Seek(-1, SeekOrigin.Current);
                    item = ReadNumber();
                }
                else
                {
                    m_stm.Seek(-1, SeekOrigin.Current);
                    item = ReadIdent();
                }
            }

            // If the token is a lone "%" identifier, HandleComment skips the rest of the line and
            // returns the next real token instead.
            HandleComment(ref item);
            return item;
        }

        /// <summary>
        /// Skips whitespace and collects characters up to the next whitespace or delimiter, then
        /// steps back so that character stays unread. Returns null, with the delimiter already
        /// consumed, when the first character is a delimiter.
        /// </summary>
        private IdentObject ReadIdent()
        {
            StringBuilder buffer = new StringBuilder();

            int ch = m_stm.ReadByte();
            while (StringUtils.WhiteSpace(ch))
            {
                ch = m_stm.ReadByte();
            }
            if (StringUtils.Delimiter(ch))
            {
                return null;
            }

            IdentObject item = new IdentObject();
            buffer.Append((char)ch);
            ch = m_stm.ReadByte();
            while (!StringUtils.Delimiter(ch) && !StringUtils.WhiteSpace(ch))
            {
                buffer.Append((char)ch);

                if (m_stm.Position >= m_stm.Length)
                {
                    break;
                }
                ch = m_stm.ReadByte();
            }
            m_stm.Seek(-1, SeekOrigin.Current);
            item.value = buffer.ToString();

            return item;
        }

        /// <summary>
        /// Reads one character as-is (a digit, sign or dot), then any further digits and dots, and
        /// parses the text with the invariant culture. Example: "-12.5 " gives -12.5. If parsing
        /// fails, as for a lone "+", it returns null without stepping back.
        /// </summary>
        private NumericObject ReadNumber()
        {
            NumericObject item = new NumericObject();
            char ch = (char)m_stm.ReadByte();
            while (StringUtils.WhiteSpace(ch))
            {
                ch = (char)m_stm.ReadByte();
            }
            StringBuilder str = new StringBuilder();
            str.Append(ch);

            ch = (char)m_stm.ReadByte();

            while (((ch >= '0') && (ch <= '9')) || (ch == '.'))
            {
                str.Append(ch);
                ch = (char)m_stm.ReadByte();
            }

            double value = 0;

            if (!double.TryParse(str.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return null;
            }

            // Steps back over the character that ended the number.
            m_stm.Seek(-1, SeekOrigin.Current);
            item.Val = value;

            return item;
        }


        /// <summary>
        /// Called after '('. It decodes a literal string up to the matching ')', keeping balanced
        /// inner parentheses as text. assert counts the nesting: '(' adds one, ')' subtracts one,
        /// and -1 means the closing parenthesis was reached, which is not appended.
        /// </summary>
        private PDFObject ReadLiteralString()
        {
            StringBuilder buffer = new StringBuilder();
            char ch;
            int assert = 0;
            while (true)
            {
                ch = (char)m_stm.ReadByte();
                if (m_stm.Position >= m_stm.Length)
                {
                    break;
                }
                if (ch == '(') assert++;
                else if (ch == ')') assert--;
                else if (ch == '\\')
                {
                    // A backslash followed by a line ending is a line continuation: nothing is
                    // appended, and CR LF counts as one ending.
                    bool eolEscapePossible = false;
                    ch = (char)m_stm.ReadByte();
                    switch (ch)
                    {
                        case 'n':
                            ch = '\n';
                            break;
                        case 'r':
                            ch = '\r';
                            break;
                        case 't':
                            ch = '\t';
                            break;
                        case 'b':
                            ch = '\b';
                            break;
                        case 'f':
                            ch = '\f';
                            break;
                        case '\r':
                            eolEscapePossible = true;
                            ch = (char)m_stm.ReadByte();
                            if (ch != '\n')
                            {
                                m_stm.Seek(-1, SeekOrigin.Current);
                            }
                            break;
                        case '\n':
                            eolEscapePossible = true;
                            break;
                        // Escaped parentheses and backslashes keep the literal character and,
                        // because they are handled in this branch, do not change the nesting
                        // count.
                        case '(':
                            break;
                        case ')':
                            break;
                        case '\\':
                            break;
                        default:
                            // Octal escapes take up to three digits, and the value is kept to 8
                            // bits. Example: "\101" gives 65, while "\5x" stops after one digit
                            // and gives 5.
                            if ((ch >= '0') && (ch <= '7'))
                            {
                                int drepac = ch - '0';
                                ch = (char)m_stm.ReadByte();
                                if ((ch < '0') || (ch > '7'))
                                {
                                    m_stm.Seek(-1, SeekOrigin.Current);
                                    ch = (char)drepac;
                                    break;
                                }
                                drepac = (drepac << 3) + ch - '0';
                                ch = (char)m_stm.ReadByte();
                                if ((ch < '0') || (ch > '7'))
                                {
                                    m_stm.Seek(-1, SeekOrigin.Current);
                                    ch = (char)drepac;
                                    break;
                                }
                                drepac = (drepac << 3) + ch - '0';
                                ch = (char)(drepac & 0xff);
                                break;
                            }
                            break;
                    }
                    if (eolEscapePossible)
                    {
                        continue;
                    }
                }
                else if (ch == '\r')
                {
                    // A bare CR, or a CR LF pair, is stored as a single LF.
                    ch = (char)m_stm.ReadByte();
                    if ((ushort)ch < 0)
                    {
                        break;
                    }
                    if (ch != '\n')
                    {
                        m_stm.Seek(-1, SeekOrigin.Current);
                        ch = '\n';
                    }
                }
                else if (ch == '>') // For malformed PDF, ignore the '>'
                {
                    // Handles a string left unterminated before the end of a dictionary. If ">>"
                    // is followed within 8 bytes by text ending in "endobj", or the file is nearly
                    // at its end, an empty string is returned and the position goes back to the
                    // first '>', so the enclosing dictionary can close.
                    if ((ushort)m_stm.ReadByte() == '>')
                    {
                        if (m_stm.Position + 8 >= m_stm.Length)
                        {
                            m_stm.Seek(-2, SeekOrigin.Current);
                            return new StringObject() { value = String.Empty };
                        }
                        byte[] t = new byte[8];
                        m_stm.Read(t, 0, 8);
                        if (StringUtils.BytesToString(t).EndsWith("endobj"))
                        {
                            m_stm.Seek(-1 - 8 - 1, SeekOrigin.Current);
                            return new StringObject() { value = String.Empty };
                        }
                        else
                        {
                            // Not the end of an object, so the position returns to just after the
                            // first '>', which is then kept as a normal character.
                            m_stm.Seek(-1 - 8, SeekOrigin.Current);
                        }
                    }
                    else
                    {
                        m_stm.Seek(-1, SeekOrigin.Current);
                    }
                }
                if (assert == -1)
                {
                    break;
                }
                buffer.Append(ch);
            }
            return new StringObject() { value = buffer.ToString() };
        }

        /// <summary>
        /// Called with the position on the first character after '&lt;'. It collects hex digits up
        /// to '&gt;', skipping whitespace, and throws on any other character or at end of file.
        /// Example: "&lt;48 65&gt;" collects "4865" before it is decoded.
        /// </summary>
        private StringObject ReadHexaString()
        {
            StringBuilder buffer = new StringBuilder();
            int ch = m_stm.ReadByte();
            StringObject item = new StringObject();
            while (StringUtils.WhiteSpace(ch))
            {
                ch = m_stm.ReadByte();
            }
            while (true)
            {
                if (StringUtils.WhiteSpace(ch))
                {
                    ch = (UInt16)m_stm.ReadByte();
                    continue;
                }
                if (ch == '>')
                {
                    break;
                }
                if (!StringUtils.HexaDigit(ch))
                {
                    throw new Exception("Invalid Hexadecimal String");
                }

                buffer.Append((char)ch);
                if (m_stm.Position >= m_stm.Length)
                {
                    throw new Exception("Unexpected end of file");
                }
                ch = (UInt16)m_stm.ReadByte();
            }

            item.value = DecodeHexadecimalStringValue(buffer.ToString());
            return item;
        }

        /// <summary>
        /// Hex text is turned into bytes by ASCIIHexDecoder, and those bytes are converted to text
        /// by StringUtils.ReadText.
        /// </summary>
        private static string DecodeHexadecimalStringValue(string value)
        {
            return StringUtils.ReadText(ASCIIHexDecoder.Decode(StringUtils.StringToBytes(value)));
        }

        /// <summary>
        /// Called after '/'. It reads up to the next whitespace or delimiter and steps back so that
        /// character stays unread. An empty name is reported but still returned with an empty
        /// value.
        /// </summary>
        private NameObject ReadName()
        {
            StringBuilder buffer = new StringBuilder();

            char ch = '\0';

            ch = (char)m_stm.ReadByte();

            while (!StringUtils.WhiteSpace(ch) && !StringUtils.Delimiter(ch))
            {
                // "#" must be followed by two hex digits. Example: "#20" is read as hex 20, which
                // is 32, and the result goes through ConvertToUTF8.
                if (ch == '#')
                {
                    string s = null;
                    for (int i = 0; i < 2; i++)
                    {
                        ch = (char)m_stm.ReadByte();
                        if (!StringUtils.HexaDigit(ch))
                        {
                            throw new Exception("Invalid Name");
                        }
                        s += ch;

                    }
                    ch = StringUtils.ConvertToUTF8((char)StringUtils.HexaToDec(s));
                }
                buffer.Append(ch);
                if (m_stm.Position >= m_stm.Length)
                {
                    Logger.Warn("The stream dosen't end with the eol marker as recommanded");
                    break;
                }

                ch = (char)m_stm.ReadByte();
            }
            if (string.IsNullOrEmpty(buffer.ToString()))
            {
                ErrorHandler.ReportError(new InvalidParameterException("Invalid name Object"));
                buffer = new StringBuilder();
            }
            NameObject item = new NameObject();
            item.Val = buffer.ToString();
            m_stm.Seek(-1, SeekOrigin.Current);

            return item;
        }

        /// <summary>
        /// Called after '['; the elements are parsed up to the matching ']'.
        /// </summary>
        private ArrayObject ReadArray()
        {
            return new ArrayObject(ReadArrayObject());
        }
        
        private PDFObject[] ReadArrayObject()
        {
            // ToArray forces every element to be read before returning. The enumerator shares
            // m_stm, so deferring its reads would mix them with later reads.
            return ReadArrayObjectEnum().ToArray();
        }

        /// <summary>
        /// For each element it skips whitespace, stops at ']' (which is consumed) or at end of
        /// stream, and otherwise steps back and parses the element with ReadBlock.
        /// </summary>
        private IEnumerable<PDFObject> ReadArrayObjectEnum()
        {
            char ch = '\0';
            while (ch != ']' && m_stm.Position <= m_stm.Length)
            {
                ch = (char)m_stm.ReadByte();
                {
                    while (StringUtils.WhiteSpace(ch))
                    {
                        ch = (char)m_stm.ReadByte();
                    }
                    if (ch == ']' || m_stm.Position == m_stm.Length)
                    {
                        break;
                    }
                    m_stm.Seek(-1, SeekOrigin.Current);
                    yield return ReadBlock();

                }
            }
        }

        /// <summary>
        /// Called after "&lt;&lt;". It reads key/value pairs until "&gt;&gt;" or end of stream and
        /// returns the dictionary. Example: "&lt;&lt; /Type /Page /Count 3 &gt;&gt;" gives two
        /// entries. A pair whose key is not a Name reuses the previous key, and for duplicate keys
        /// the first value is kept.
        /// </summary>
        private DictionaryObject ReadDictionary()
        {
            DictionaryObject item = new DictionaryObject();
            NameObject nameItem = new NameObject();
            PDFObject pdfItem = null;
            char ch = '\0';

            try
            {
                do
                {
                    ch = (char)m_stm.ReadByte();
                } while (StringUtils.WhiteSpace(ch));
                do
                {
                    // A single '>' is only the end when the next byte is also '>'; both bytes are
                    // consumed in that case.
                    if (ch == '>')
                    {
                        ch = (char)m_stm.ReadByte();
                        if (ch == '>')
                        {
                            break;
                        }
                    }
                    // Steps back so ReadBlock sees the whole key token, including its '/'.
                    m_stm.Seek(-1, SeekOrigin.Current);
                    /* take next name in dictionary */
                    PDFObject aux = ReadBlock();
                    if (aux == null)
                    {
                        break;
                    }
                    if (aux is NameObject)
                    {
                        nameItem = (NameObject)aux;
                    }

                    pdfItem = ReadBlock();

                    // ValueString, keyed by the name text, detects duplicates; both maps receive
                    // the pair together so they stay in step.
                    if (!item.ValueString.ContainsKey(nameItem.Val))
                    {
                        item.Value.Add(nameItem, pdfItem);
                        item.ValueString.Add(nameItem.Val, pdfItem);
                    }

                    ch = (char)m_stm.ReadByte();
                    // Skips whitespace so the next pass starts on a key or on '>'.
                    while (StringUtils.WhiteSpace(ch))
                    {
                        ch = (char)m_stm.ReadByte();
                    }
                } while (m_stm.Position != m_stm.Length);
            }
            catch (Exception ex)
            {
                // Wraps any parsing error so callers see an invalid dictionary, with the original
                // error kept as the inner exception.
                throw new Exception("Invalid Dictionary: ", ex);
            }

            return item;
        }

        /// <summary>
        /// While the token is the identifier "%", it skips bytes up to the next CR or LF and reads
        /// the next token. The loop stops at the first token that is not a "%" identifier.
        /// </summary>
        private void HandleComment(ref PDFObject obj)
        {
            if (obj is IdentObject)
            {
                IdentObject gdsIdent = (IdentObject)obj;
                while (true)
                {
                    if (gdsIdent.value == "%")
                    {
                        char c = (char)m_stm.ReadByte();

                        while (c != '\n' && c != '\r')
                        {
                            c = (char)m_stm.ReadByte();
                        }
                        obj = ReadBlock();
                        if (obj is IdentObject)
                        {
                            gdsIdent = (IdentObject)obj;
                        }
                        else
                        {
                            break;
                        }
                    }
                    else break;
                }
            }
        }

        /// <summary>
        /// Called by ReadBlock after it has consumed one digit. It tries to read "objectNumber
        /// generation R". Example: "12 0 R" gives ObjNo 12 and GenerationNo 0, while "12 0 obj"
        /// fails on "obj". On every failure it rewinds to the first digit, clears m_Reference and
        /// returns null.
        /// </summary>
        private IndirectRef ReadIndirectRef()
        {
            PDFObject item = null;
            IndirectRef refItem = new IndirectRef();
            // Steps back onto the digit ReadBlock consumed and remembers that position for
            // rewinding.
            m_stm.Seek(-1, SeekOrigin.Current);
            m_address = m_stm.Position;

            item = ReadNumber();
            if (item.ObjType == PDFObject.ObjectType.Numeric)
            {
                int num = 0;
                // The number goes through its text form, so a non-integer such as 1.5 fails
                // TryParse and leaves the object number at 0.
                int.TryParse(((NumericObject)item).Val.ToString(), out num);
                refItem.ObjNo = num;
            }

            // Set before the generation is read and cleared on every return path below.
            m_Reference = true;
            item = ReadNumber();
            if (item == null)
            {
                m_stm.Seek(m_address, SeekOrigin.Begin);
                m_Reference = false;
                return null;
            }
            if (item.ObjType != PDFObject.ObjectType.Numeric)
            {
                m_stm.Seek(m_address, SeekOrigin.Begin);
                m_Reference = false;
                return null;
            }

            refItem.GenerationNo = (int)((NumericObject)item).Val;

            // ReadIdent returns null when a delimiter follows, such as in "595 842]", which means
            // the text is not a reference.
            item = ReadIdent();
            if (item == null)
            {
                m_stm.Seek(m_address, SeekOrigin.Begin);
                m_Reference = false;
                return null;
            }
            if (item.ObjType != PDFObject.ObjectType.Ident)
            {
                m_stm.Seek(m_address, SeekOrigin.Begin);
                m_Reference = false;
                return null;
            }
            if (((IdentObject)item).value != "R")
            {
                m_stm.Seek(m_address, SeekOrigin.Begin);
                m_Reference = false;
                return null;
            }
            m_Reference = false;
            
            return refItem;
        }
    }
}
