/*
 * Value type holding one page's pixel width and height, its encoded image bytes and its OCR XML;
 * the values are set only through the constructor.
 */
namespace RallaRen
{ 
    // In-memory data of a single image page
    internal struct ImagePreviewData
    {
        public ImagePreviewData(int width, int height, byte[] bytes, string ocrXml) : this()
        {
            Width = width;
            Height = height;
            Bytes = bytes;
            OcrXml = ocrXml;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public byte[] Bytes { get; private set; }
        public string OcrXml { get; private set; }
    }
}
