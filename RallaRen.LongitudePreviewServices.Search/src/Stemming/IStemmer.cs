/*
 * Contract that expands a keyword into an array of its word forms.
 */
namespace RallaRen.LongitudePreviewServices.Search.Stemming
{
    public interface IStemmer
    {
        string[] GenerateWordForms(string keyword);
    }
}
