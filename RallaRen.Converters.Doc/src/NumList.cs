/*
 * Reads the list format override table from the table stream. It reads a count, then that many
 * 16-byte records, then for each record a four-byte value followed by its 8-byte override levels.
 * ListConverter reads the resulting elements through ChildrenElements.
 */
using System;
using System.Collections.Generic;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace RallaRen
{
    internal class NumList
    {
        private List<NumElement> m_numList;
        private const Int32 LFO_LENGTH = 16;
        private const Int32 LFOLVL_LENGTH = 8;

        public List<NumElement> ChildrenElements { get { return m_numList; } }

        public NumList(FileInformationBlock fib, InternalFileStream tableStream)
        {
            if (fib.lcbPlfLfo > 0)
            {
                InternalFileReader reader = new InternalFileReader(tableStream);
                reader.BaseStream.Seek(fib.fcPlfLfo, System.IO.SeekOrigin.Begin);
                int lfoCount = reader.ReadInt32();
                long availableCount = (reader.BaseStream.Length - reader.BaseStream.Position) / LFO_LENGTH;
                // Capacity is capped at the number of 16-byte records that fit in the rest of the
                // stream, so 100 remaining bytes allow 6. The loop still runs lfoCount times.
                m_numList = new List<NumElement>((int)Math.Max(0, Math.Min(lfoCount, availableCount)));
                for (int i = 0; i < lfoCount; i++)
                {
                    m_numList.Add(new NumElement(reader, LFO_LENGTH));
                }
                for (int i = 0; i < lfoCount; i++)
                {
                    reader.ReadInt32(); // LFOData.cp
                    for (int j = 0; j < m_numList[i].clfolvl; j++)
                        m_numList[i].rgLfoLvl[j] = new OverrideLevelList(reader, LFOLVL_LENGTH);
                }
            }
            else
                m_numList = new List<NumElement>(1);
        }
    }
}
