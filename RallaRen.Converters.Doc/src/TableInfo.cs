/*
 * Reads the table-related flags of one paragraph from its property modifiers: whether it is in a
 * table, whether it ends a row or an inner row or cell, and its table nesting depth. Each matching
 * modifier overwrites the earlier value, so the last one in the list wins. The m_f fields and
 * m_iTap are what the table parser tests. A non-zero depth also sets m_fInTable, while the m_sprmP
 * fields keep only what the named modifier itself said.
 */
using System;

namespace RallaRen
{
    class TableInfo
    {

        public Boolean m_fInTable;
        public Boolean m_fTtp;
        public Boolean m_fInnerTtp;
        public Boolean m_fInnerTableCell;
        /// <summary>
        /// Table nesting depth from sprmPItap or sprmPItapEx. It is 0 when neither is present, and
        /// the parser treats depths above 1 as nested tables.
        /// </summary>
        public UInt32 m_iTap;

        /// <summary>
        /// Unlike m_fInTable, this is set only by sprmPFInTable, so it stays false when table
        /// membership came from a non-zero depth alone.
        /// </summary>
        public Boolean m_sprmPFInTable;
        public Boolean m_sprmPFTtp;
        public Boolean m_sprmPFInnerTableCell;
        public Boolean m_sprmPFInnerTtp;
        /// <summary>
        /// Set only by sprmPItap, not by sprmPItapEx, so it can differ from m_iTap.
        /// </summary>
        public uint m_sprmPItap;

        public TableInfo(ParagraphPropertyExceptions papx)
        {
            foreach (SinglePropertyModifier sprm in papx.m_grpprl)
            {
                //Parse InTable
                if (sprm.OpCode == SinglePropertyModifier.OperationCode.sprmPFInTable)
                {
                    this.m_fInTable = ByteToBool(sprm.Arguments[0]);
                    m_sprmPFInTable = ByteToBool(sprm.Arguments[0]);
                }
                ////Parse sprmPFTtp
                if (sprm.OpCode == SinglePropertyModifier.OperationCode.sprmPFTtp)
                {
                    this.m_fTtp = ByteToBool(sprm.Arguments[0]);
                    m_sprmPFTtp = ByteToBool(sprm.Arguments[0]);
                }
                //Parse InnerTableCell
                if (sprm.OpCode == SinglePropertyModifier.OperationCode.sprmPFInnerTableCell)
                {
                    this.m_fInnerTableCell = ByteToBool(sprm.Arguments[0]);
                    m_sprmPFInnerTableCell = ByteToBool(sprm.Arguments[0]);
                }
                //Pares sprmPFInnerTtp
                if (sprm.OpCode == SinglePropertyModifier.OperationCode.sprmPFInnerTtp)
                {
                    this.m_fInnerTtp = ByteToBool(sprm.Arguments[0]);
                    m_sprmPFInnerTtp = ByteToBool(sprm.Arguments[0]);
                }
                //Parse sprmPItap
                if (sprm.OpCode == SinglePropertyModifier.OperationCode.sprmPItap && sprm.Arguments.Length >= 4)
                {
                    this.m_iTap = BitConverter.ToUInt32(sprm.Arguments, 0);
                    m_sprmPItap = BitConverter.ToUInt32(sprm.Arguments, 0);
                    if (m_iTap > 0)
                    {
                        m_fInTable = true;
                    }
                }
                //for sprmPItapEx
                if (sprm.OpCode == SinglePropertyModifier.OperationCode.sprmPItapEx && sprm.Arguments.Length >= 4)
                {
                    this.m_iTap = BitConverter.ToUInt32(sprm.Arguments, 0);

                    if (m_iTap > 0)
                    {
                        m_fInTable = true;
                    }
                }

            }
        }

        /// <summary>
        /// Only a byte of exactly 1 gives true; 0 and every other value give false.
        /// </summary>
        private Boolean ByteToBool(byte value)
        {
            if (value == 1)
                return true;
            else
                return false;
        }
    }
}
