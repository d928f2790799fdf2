/*
 * Code-behind of the preview search control; InitializeComponent loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace RallaRen.Longitude.PreviewChecker.Views
{
    public partial class PreviewSearch : UserControl
    {
        public PreviewSearch()
        {
            InitializeComponent();
        }
    }
}
