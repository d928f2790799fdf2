/*
 * Read-only pairing of a text and an IStoredDocument, both set once by the constructor and exposed
 * through getters.
 */
namespace RallaRen.Longitude
{
    public class Concept
    {
        private string text;
        private IStoredDocument document;

        public string Text
        {
            get { return text; } 
        }

        public IStoredDocument Document
        {
            get { return document; } 
        }

        public Concept(string text, IStoredDocument document)
        {
            this.text = text;
            this.document = document;
        }
    }
}
