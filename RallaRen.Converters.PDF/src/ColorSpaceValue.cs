namespace RallaRen
{
    /// <summary>
    /// Enumeration that specified the color space in which a function will be interpreted.
    /// These are the supported color space in PDF.
    /// </summary>
    internal enum ColorSpaceValue
    {
        /// <summary>
        /// RGB color space
        /// </summary>
        DeviceRGB = 0,

        /// <summary>
        /// GrayScale color space.
        /// </summary>
        DeviceGray = 1,

        /// <summary>
        /// CyanMagentaYellowBlack color space
        /// </summary>
        DeviceCMYK = 2,

        /// <summary>
        /// CalRGB color space
        /// </summary>
        CalRGB = 3,

        /// <summary>
        /// CalGray color space
        /// </summary>
        CalGray = 4,

        /// <summary>
        /// Lab color space
        /// </summary>
        Lab = 5,

        /// <summary>
        /// ICCBased color space
        /// </summary>
        ICCBased = 6,
        /// <summary>
        /// Indexed color space
        /// </summary>
        Indexed = 7,
        /// <summary>
        /// Pattern color space
        /// </summary>
        Pattern = 8,
        /// <summary>
        /// Separation color space
        /// </summary>
        Separation = 9,
        /// <summary>
        /// DeviceN color space
        /// </summary>
        DeviceN = 10,
        /// <summary>
        /// A color space we do not support (e.g. also DeviceN with non DeviceCMYK alternate color spaces)
        /// </summary>
        Unknown = 11,
    }
}
