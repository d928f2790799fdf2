/*
 * Writes each entry straight into a zip stream over an in-memory buffer; GetPackage finishes and
 * closes that stream, so every AddEntry must come before it.
 */
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace RallaRen.Longitude.Common.FilePackaging
{
    /// <summary>Packs entries into a zip archive; a repeated entry name gets a " (n)" suffix.</summary>
    public class ZipPackager : IFilePackager
    {
        private readonly MemoryStream m_Buffer = new MemoryStream();
        private readonly ZipOutputStream m_Zip;
        private readonly HashSet<string> m_Names = new HashSet<string>();

        public ZipPackager()
        {
            // Not owning the buffer keeps it open when the zip stream closes, so GetPackage can
            // still read it.
            m_Zip = new ZipOutputStream(m_Buffer) { IsStreamOwner = false };
        }

        public void AddEntry(string entryName, Stream entryBody)
        {
            var name = entryName;
            // Suffixes derive from the original name: adding "report.pdf" three times gives
            // "report.pdf", "report (1).pdf" and "report (2).pdf".
            for (var i = 1; !m_Names.Add(name); i++)
                name = Path.GetFileNameWithoutExtension(entryName) + " (" + i + ")" + Path.GetExtension(entryName);

            m_Zip.PutNextEntry(new ZipEntry(ZipEntry.CleanName(name)));
            entryBody.CopyTo(m_Zip);
            m_Zip.CloseEntry();
        }

        public Stream GetPackage()
        {
            m_Zip.Finish();
            m_Zip.Close();
            return new MemoryStream(m_Buffer.ToArray());
        }
    }
}
