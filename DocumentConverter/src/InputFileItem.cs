/*
 * Pairs an input path with optional preloaded content, which is null when the file was not
 * preloaded.
 */
using System.IO;

namespace DocumentConverter
{
    public class InputFileItem
    {
        public InputFileItem(string path, Stream content )
        {
            Path = path;
            Content = content;
        }

        public string Path { get; private set; }
        public Stream Content { get; private set; }
    }
}
