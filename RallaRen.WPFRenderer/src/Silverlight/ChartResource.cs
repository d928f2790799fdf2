/*
 * Holds a chart resource's source string, which is fixed at construction and read through Src;
 * with no access modifier the class is internal to its assembly.
 */
using System.Windows.Controls;
using RallaRen.Silverlight;
using System.Windows;

namespace RallaRen.Silverlight
{
    class ChartResource : Resource
    {
        private string m_src;

        public ChartResource(string src)
        {
            m_src = src;
        }

        public string Src
        {
            get { return m_src; }
        }
    }
}
