/*
 * Shared enumerations and a plain struct used across the PPT conversion code. They cover
 * horizontal alignment, source document kind, border side and the edges of a clip rectangle. They
 * also hold the MSOTXFL text-flow codes, whose numeric values ShapeStyles uses when it casts raw
 * TextFlow property operands.
 */
using System;

namespace RallaRen
{
    /// <summary>
    /// Alignment
    /// </summary>
    internal enum Alignment
    {
        Left = 0,
        Center,
        Right,
        Unknown
    }

    /// <summary>
    /// Document Type
    /// </summary>
    internal enum DocType
    {
        Unknown = 0,
        Doc,
        Ppt,
        Xls
    }

    /// <summary>
    /// Border type
    /// </summary>
    internal enum BorderType
    {
        Left = 0,
        Top,
        Right,
        Bottom
    }

    /// <summary>
    /// Clip Holder
    /// </summary>
    internal struct ClipHolder
    {
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;
    }

    internal enum MSOTXFL
    {
        msotxflHorzN = 0,
        msotxflTtoBA = 1,
        msotxflBtoT = 2,
        msotxflTtoBN = 3,
        msotxflHorzA = 4,
        msotxflVertN = 5
    }
}
