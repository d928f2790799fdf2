/*
 * Holds an image resource's source string, which is fixed at construction and read through Src.
 */
namespace RallaRen.Silverlight
{
    public class ImageResource : Resource
    {
        private string m_src;
        public ImageResource(string src)
        {
            m_src = src;
        }

        public string Src
        {
            get { return m_src; }
        }
    }
}
