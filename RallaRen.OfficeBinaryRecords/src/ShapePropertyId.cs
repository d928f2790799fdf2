/*
 * Names shape property ids. ShapeProperties keeps the low 14 bits of each opid and casts them to
 * this type, so ids with no member here still pass through as bare numbers, and the fBid and
 * fComplex bits never reach it.
 */
namespace RallaRen
{
    /// <summary>
    /// Shape property ids ([MS-ODRAW] 2.3). Some ids stand under two names, the drawing
    /// converters and the presentation converter spelling them differently.
    /// </summary>
    public enum ShapePropertyId : ushort
    {
        rotation = 0x0004,
        /// <summary>
        /// An alias holds the same value as the name before it, so a switch can have a case for
        /// only one of the two, and ToString on that value may return either name.
        /// </summary>
        Rotation = rotation,

        lTxid = 0x0080,
        txid = lTxid,
        dxTextLeft = 0x0081,
        TextLeft = dxTextLeft,
        dyTextTop = 0x0082,
        TextTop = dyTextTop,
        dxTextRight = 0x0083,
        TextRight = dxTextRight,
        dyTextBottom = 0x0084,
        TextBottom = dyTextBottom,
        WrapText = 0x0085,
        anchorText = 0x0087,
        Anchor = anchorText,
        TextFlow = 0x0088,
        /// <summary>cdirFont: text rotation in quarter turns.</summary>
        TextRotationAngle = 0x0089,

        gtextUNICODE = 0x00C0,
        geotextUNICODE = gtextUNICODE,
        gtextFont = 0x00C5,

        cropFromTop = 0x0100,
        cropFromBottom = 0x0101,
        cropFromLeft = 0x0102,
        cropFromRight = 0x0103,
        pib = 0x0104,

        geoRight = 0x0142,
        geoBottom = 0x0143,
        pVertices = 0x0145,
        pSegmentInfo = 0x0146,
        adjustValue = 0x0147,
        /// <summary>
        /// The adjust values run without a gap from 0x0147, so the nth is 0x0146 plus n;
        /// adjust3Value, for example, is 0x0146 + 3 = 0x0149.
        /// </summary>
        adjust2Value = 0x0148,
        adjust3Value = 0x0149,
        adjust4Value = 0x014A,
        adjust5Value = 0x014B,
        adjust6Value = 0x014C,
        adjust7Value = 0x014D,
        adjust8Value = 0x014E,
        adjust9Value = 0x014F,
        adjust10Value = 0x0150,

        fillType = 0x0180,
        Fill_Type = fillType,
        fillColor = 0x0181,
        Fill_Color = fillColor,
        fillOpacity = 0x0182,
        Fill_Opacity = fillOpacity,
        fillBackColor = 0x0183,
        Fill_Color2 = fillBackColor,
        fillBackOpacity = 0x0184,
        Fill_Blip = 0x0186,
        fillAngle = 0x018B,
        Fill_Angle = fillAngle,
        fillFocus = 0x018C,
        Fill_Focus = fillFocus,
        fillToLeft = 0x018D,
        fillToTop = 0x018E,
        fillShadeColors = 0x0197,
        Fill_Colors = fillShadeColors,
        Fill_ColorExt = 0x019E,
        /// <summary>fillBackColorExt.</summary>
        Fill_ColorsExt = 0x01A2,
        fillStyleBooleans = 0x01BF,
        FillStyle = fillStyleBooleans,

        lineColor = 0x01C0,
        /// <summary>
        /// FillStyle_Color shares 0x01C0 with lineColor, so code comparing a pid against it matches
        /// the line color property.
        /// </summary>
        FillStyle_Color = lineColor,
        lineOpacity = 0x01C1,
        /// <summary>lineFillBlip: the picture filling the outline.</summary>
        GeoTextBlip = 0x01C5,
        lineWidth = 0x01CB,
        LineWidth = lineWidth,
        lineStartArrowhead = 0x01D0,
        lineEndArrowhead = 0x01D1,
        lineStyleBooleans = 0x01FF,

        /// <summary>hspMaster: the master shape.</summary>
        pSp = 0x0301,

        /// <summary>pihlShape: the shape's hyperlink.</summary>
        pHyperlink = 0x0382,
        /// <summary>
        /// lPwzHyperlink is a second name for pHyperlink, 0x0382, not an id of its own.
        /// </summary>
        lPwzHyperlink = pHyperlink,
        hPosition = 0x038F,
        hPositionRelative = 0x0390,
        vPosition = 0x0391,
        vPositionRelative = 0x0392,
        posrelv = vPositionRelative,
        tableProperties = 0x039F,
        Metroblob = 0x03A9,
    }
}
