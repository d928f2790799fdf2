/*
 * Holds a hyperlink's value and target strings, which are set at construction; unlike the image
 * and chart resources, both can be replaced later through public setters.
 */
namespace RallaRen.Silverlight
{
    public class HyperlinkResource : Resource
    {
        private string m_value;
        private string m_target;

        public string Value
        {
            get { return m_value; }
            set { m_value = value; }
        }

        public string Target
        {
            get { return m_target; }
            set { m_target = value; }
        }

        public HyperlinkResource(string value, string target)
        {
            m_value = value;
            m_target = target;
        }
    }
}
