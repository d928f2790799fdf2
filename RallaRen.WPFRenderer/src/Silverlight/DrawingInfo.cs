/*
 * Declares DrawingInfo, an empty public class with no members or behavior.
 */
using System.Windows;
using System.Windows.Ink;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Markup;

namespace RallaRen.Silverlight
{
    public class DrawingInfo{}
}
