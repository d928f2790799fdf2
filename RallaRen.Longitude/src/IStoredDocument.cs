/*
 * A document addressed by a URL that can be read and set.
 */
namespace RallaRen.Longitude
{
    public interface IStoredDocument
    {
        string DocumentUrl { get; set; }
    }
}
