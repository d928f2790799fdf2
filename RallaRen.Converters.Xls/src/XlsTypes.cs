using System;

namespace RallaRen
{
    /// <summary>
    /// Folowing are the defined types recognized by the XlsConverter 
    /// </summary>
    internal enum CellType
    {
        /// <summary>
        /// None is explicitly 5, so 4 is never used; code that stores or compares these as numbers
        /// depends on that value.
        /// </summary>
        String, Double, Integer, Blank, None = 5
    }

    struct ClipHolder
    {
        public float Left, Top, Right, Bottom;
    }

    internal enum DateUnit
    {
        Days = 1, Months, Years
    }

    /// <summary>
    /// Underline kinds of a cell font; FontConverter writes the number (also for strike-through).
    /// </summary>
    enum Underline_type
    {
        None, Single, Double
    }

    enum BorderType
    {
        Left = 0, Top=1, Right=2, Bottom=3, Diagonal=4
    }

    /// <summary>
    /// Raw codes that choose how the points of a pie-of-pie chart are split into the second plot.
    /// </summary>
    enum ChartSplitType : ushort
    {
        Position = 0x0, Value = 0x1, Percent = 0x2, Custom = 0x3
    }
}
