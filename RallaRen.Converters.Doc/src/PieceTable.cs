using System.Collections.Generic;
using System;
using System.Text;
using System.Linq;

namespace RallaRen
{
    /// <summary>
    /// Represents a piece descriptor structure (PCD)
    /// Specifies a FC and EncodingType for a CP
    /// </summary>
    internal class PieceDescriptor
    {
        /// <summary>
        /// File Character (FC) beginning
        /// </summary>
        public uint m_fc;
        /// <summary>
        /// Encoding used for descriptor characters
        /// (ASCII or Unicode)
        /// </summary>
        public Encoding m_encoding;

        public int m_cpStart;

        public int m_cpEnd;

        /// <summary>
        /// Checks if bit is set 
        /// </summary>
        /// <param name="intNumber">interger number to check with</param>
        /// <param name="bitMask">bit position</param>
        /// <returns></returns>
        private static bool HasBitSet(int intNumber, int bitMask)
        {
            return (intNumber & bitMask) == bitMask;
        }

        /// <summary>
        /// Initializes a new instance of the PieceDescriptor class
        /// </summary>
        /// <param name="bytes">Array of bytes
        /// which represent the PieceDescriptor (8 bytes)</param>
        /// <remarks>The fNoParaLast flag in <paramref name="bytes"/> 
        /// byte structure has no used in our case so we skip it</remarks>
        public PieceDescriptor(byte[] bytes)
        {
            if (bytes.Length == 8)
            {
                uint dblFc = BitConverter.ToUInt32(bytes, 2);
                // Determine The encoding for FC
                bool fCharset = HasBitSet((int)dblFc, 0x40000000);
                // Remove the high bit to determine the decimal value
                dblFc = dblFc & 0xBFFFFFFF;
                /*  If fCompressed is 1, then for the CP before this PCD , add 
         * cpStart - cpEnd bytes (not characters) of up to 255 charactes 
         * to obtain FC for next CP. FC ANSI
         */
                if (fCharset)
                {
                    m_encoding = Encoding.GetEncoding(1252);
                    m_fc = dblFc / 2;
                }
                /*
         * if fCompressed is 0, then add twic as many bytes (as opposed to chracters)  
         * up to 65535 character values; otherwise set FC = dblFC
         * Obtain the FC of the start of the text from the PCD. 
         */
                else
                {
                    m_encoding = Encoding.Unicode;
                    m_fc = dblFc;
                }
            }
            else
            {
                throw new Exception("Cannot parse the piece descriptor");
            }
        }
    }

    /// <summary>
    /// Represents a VT CLX (piece table) structure
    /// The table contIains pieces used to assemble the final text stream
    /// </summary>
    /// <remarks>The VT class represents a text piece</remarks>
    internal class PieceTable
    {
        /// <summary>
        /// List of elements in the table
        /// </summary>
        public List<PieceDescriptor> m_pieces;
        /// <summary>
        /// Key Dictionary of Character Positions and File Positions
        /// </summary>
        public Dictionary<int, int> m_fileCharacterPositions;
        public Dictionary<int, int> m_characterPositions;

        /// <summary>
        /// Initializes a new instance of the PieceTable class from 
        /// a FileInformationBlock and WordStream
        /// </summary>
        /// <param name="fib">Instance of <see cref="FileInformationBlock"/> that describes the location and size of the
        /// PieceTable in the table stream and contains Elements</param>
        /// <param name="tableStream">The FileStream that contains 0Table 
        /// or 1Table stream</param>
        public PieceTable(FileInformationBlock fib, InternalFileStream tableStream)
        {
            this.m_pieces = new List<PieceDescriptor>();
            this.m_fileCharacterPositions = new Dictionary<int, int>();
            this.m_characterPositions = new Dictionary<int, int>();

            byte[] tableBytes = new byte[fib.lcbClx];

            tableStream.Read(tableBytes, 0, (int)fib.lcbClx, (int)fib.fcClx);
            /*
       * Simple routine designed to read a single Pcdt.PlcPcd sequence
       */

            int pos = 0;
            bool readTablePieces = true;
            while (readTablePieces)
            {
                try
                {
                    //Read first byte as the Pcdt.type field specifies the type of element in this
                    //sequence
                    byte pieceTableItemType = tableBytes[pos];

                    if (pieceTableItemType == 0x02)
                    {
                        int plcSize = BitConverter.ToInt32(tableBytes, pos + 1);
                        byte[] pcdPlc = new byte[plcSize];
                        Array.Copy(tableBytes, pos + 5, pcdPlc, 0, pcdPlc.Length);

                        int pieceCount = (plcSize - 4) / 12;

                        for (int i = 0; i < pieceCount; i++)
                        {
                            int start = i * 4;
                            int cpStart = BitConverter.ToInt32(pcdPlc, start);
                            int nextI = (i + 1) * 4;
                            int cpEnd = BitConverter.ToInt32(pcdPlc, nextI);

                            int desStart = (pieceCount + 1) * 4 + i * 8;
                            byte[] desItem = new byte[8];
                            Array.Copy(pcdPlc, desStart, desItem, 0, 8);

                            PieceDescriptor pd = new PieceDescriptor(desItem);
                            pd.m_cpStart = cpStart;
                            pd.m_cpEnd = cpEnd;
                            m_pieces.Add(pd);

                            int textPosition = (int)pd.m_fc;
                            int encodingSize = 1;
                            if (pd.m_encoding == Encoding.Unicode)
                                encodingSize = 2;

                            for (int iPos = pd.m_cpStart; iPos < pd.m_cpEnd; iPos++)
                            {
                                if (!m_fileCharacterPositions.ContainsKey(iPos))
                                {
                                    m_fileCharacterPositions.Add(iPos, textPosition);
                                }
                                if (!m_characterPositions.ContainsKey(textPosition))
                                {
                                    m_characterPositions.Add(textPosition, iPos);
                                }
                                textPosition += encodingSize;
                            }
                        }

                        //The end point of the last piece is stored at the zeroth
                        //position of the next PlcPcd
                        int newIndex = m_fileCharacterPositions.Count;
                        m_fileCharacterPositions.Add(newIndex, (int)fib.fcMac);
                        m_characterPositions.Add((int)fib.fcMac, newIndex);

                        readTablePieces = false;
                    }
                    else if (pieceTableItemType == 0x01)
                    {
                        //Skip the amount of bytes specified by the Prc
                        short sizePrc = BitConverter.ToInt16(tableBytes, pos + 1);
                        pos = pos + 1 + 2 + sizePrc;
                    }
                    else
                    {
                        readTablePieces = false;
                    }
                }
                catch (Exception)
                {
                    readTablePieces = false;
                }
            }
        }

        /// <summary>
        /// Parses all the characters from the
        /// word stream using the instance's piece descriptors
        /// </summary>
        /// <param name="wordStream">The TextReader containing the WordDocument stream</param>
        /// <returns>List of characters of the parsed document</returns>
        public List<char> GetAllChars(InternalFileStream wordStream)
        {
            List<char> listChar = new List<char>(100);

            foreach (PieceDescriptor d in m_pieces)
            {
                int positionEndPiece = d.m_cpEnd - d.m_cpStart;
                if (d.m_encoding == Encoding.Unicode)
                {
                    positionEndPiece = positionEndPiece * 2;
                }

                positionEndPiece = positionEndPiece + (int)d.m_fc;
                int distance = positionEndPiece - (int)d.m_fc;
                byte[] pieceText = new byte[distance];
                wordStream.Read(pieceText, 0, distance, (int)d.m_fc);
                string text = d.m_encoding.GetString(pieceText);
                foreach (char c in text.ToCharArray())
                {
                    listChar.Add(c);
                }
            }

            return listChar;
        }

        public List<char> GetChars(int fcStart, int fcEnd, InternalFileStream wordStream)
        {
            List<char> listChar = new List<char>(100);
            for (int i = 0; i < m_pieces.Count; i++)
            {
                PieceDescriptor d = m_pieces[i];
                int pieceLength = d.m_cpEnd - d.m_cpStart;
                if (d.m_encoding == Encoding.Unicode)
                {
                    pieceLength *= 2;
                }

                pieceLength += (int)d.m_fc;
                if (pieceLength >= fcStart)
                {
                    // Run starts in this piece and continues in the next one
                    if (fcStart >= d.m_fc && fcEnd > pieceLength)
                    {
                        int distance = pieceLength - fcStart;
                        byte[] pieceText = new byte[distance];
                        wordStream.Read(pieceText, 0, distance, fcStart);
                        string text = d.m_encoding.GetString(pieceText);
                        foreach (char c in text.ToCharArray())
                        {
                            listChar.Add(c);
                        }
                    }
                    // Piece contained entirely in the run
                    else if (fcStart <= d.m_fc && fcEnd >= pieceLength)
                    {
                        int distance = pieceLength - (int)d.m_fc;
                        byte[] pieceText = new byte[distance];
                        wordStream.Read(pieceText, 0, distance, (int)d.m_fc);
                        string text = d.m_encoding.GetString(pieceText);
                        foreach (char c in text.ToCharArray())
                        {
                            listChar.Add(c);
                        }
                    }
                    // Run ends in this piece
                    else if (fcStart < d.m_fc && fcEnd >= d.m_fc && fcEnd <= pieceLength)
                    {
                        int distance = fcEnd - (int)d.m_fc;
                        byte[] pieceText = new byte[distance];
                        wordStream.Read(pieceText, 0, distance, (int)d.m_fc);
                        string text = d.m_encoding.GetString(pieceText);
                        foreach (char c in text.ToCharArray())
                        {
                            listChar.Add(c);
                        }
                        break;
                    }
                    // Run contained only in this piece
                    else if (fcStart >= d.m_fc && fcEnd <= pieceLength)
                    {
                        int distance = fcEnd - fcStart;
                        byte[] pieceText = new byte[distance];
                        wordStream.Read(pieceText, 0, distance, fcStart);
                        string text = d.m_encoding.GetString(pieceText);
                        listChar = new List<char>(text.ToCharArray());
                        break;
                    }
                    else
                    {
                        // this run ends before this piece
                        if (fcEnd < d.m_fc)
                        {
                            break;
                        }
                    }
                }
            }
            return listChar;
        }

        public void GetRunPosition(ref int start, ref int end, InternalFileStream wordStream)
        {
            for (int i = 0; i < m_pieces.Count; i++)
            {
                PieceDescriptor d = m_pieces[i];
                int pieceLength = d.m_cpEnd - d.m_cpStart;
                if (d.m_encoding == Encoding.Unicode)
                {
                    pieceLength *= 2;
                }

                pieceLength += (int)d.m_fc;
                if (pieceLength >= start)
                {
                    // Run starts in this piece and continues in the next one
                    if (start >= d.m_fc && end > pieceLength)
                    {
                        end = pieceLength;
                    }
                    // Piece contained entirely in the run
                    else if (start <= d.m_fc && end >= pieceLength)
                    {
                        end = start + pieceLength - (int)d.m_fc;
                    }
                    // Run ends in this piece
                    else if (start < d.m_fc && end >= d.m_fc && end <= pieceLength)
                    {
                        end = start + end - (int)d.m_fc;
                    }
                    // Run contained only in this piece or ends before it
                    else if ((start >= d.m_fc && end <= pieceLength) || end < d.m_fc) 
                        break;
                }
            }
        }
    }
}
