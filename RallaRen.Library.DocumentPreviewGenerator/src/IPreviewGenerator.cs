using RallaRen.SmartPreviews.DAL.Repositories;
using ConversionResult = RallaRen.Longitude.Import.ConversionResult;

namespace RallaRen.Library.DocumentPreviewGenerator
{
    /// <summary>
    /// Converts the file at filePath and stores its preview in the given preview storage.
    /// </summary>
    public interface IPreviewGenerator
    {
        ConversionResult GenerateDocumentPreview(string documentUri, string filePath, IPreviewStorage previewStorage);
    }
}
