namespace RallaRen.Converters.Doc.Constants
{
    /// <summary>The vertMerge bits of a TC80 ([MS-DOC] 2.9.341 VerticalMergeFlag).</summary>
    internal enum VerticalMergeFlag
    {
        fvmClear = 0x00,
        fvmMerge = 0x01,
        fvmRestart = 0x03,
    }

    /// <summary>The textFlow bits of a TC80 ([MS-DOC] 2.9.331 TextFlow).</summary>
    internal enum TextFlow
    {
        grpfTFlrtb = 0x00,
        grpfTFtbrl = 0x01,
        grpfTFbtlr = 0x03,
        grpfTFlrtbv = 0x04,
        grpfTFtbrlv = 0x05,
    }

    /// <summary>The unit of a width ([MS-DOC] 2.9.92 Fts).</summary>
    internal enum CellWidthType
    {
        ftsNil = 0x00,
        ftsAuto = 0x01,
        ftsPercent = 0x02,
        ftsDxa = 0x03,
        ftsDxaSys = 0x13,
    }
}
