/*
 * A Resource that holds only an image's source string.
 */
namespace RallaRen.DocumentAssembly.Engine.Objects
{
    class ImageResource : Resource
    {
        public string Src;

        public ImageResource(string src)
        {
            Src = src;
        }
    }
}
