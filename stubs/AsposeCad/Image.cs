// Stand-in for Aspose.CAD's Image and PdfOptions (a CAD renderer, not rebuilt): a drawing is
// read from its file, and rendering it is not available.
using System;
using System.IO;
using Aspose.CAD.ImageOptions;

namespace Aspose.CAD
{
    public class Image
    {
        private readonly byte[] m_Data;

        private Image(byte[] data)
        {
            m_Data = data;
        }

        public static Image Load(string filePath)
        {
            return new Image(File.ReadAllBytes(filePath));
        }

        public void Save(Stream stream, PdfOptions options)
        {
            throw new NotSupportedException("Rendering a " + m_Data.Length + "-byte drawing needs Aspose.CAD.");
        }
    }
}

namespace Aspose.CAD.ImageOptions
{
    public class PdfOptions
    {
    }
}
