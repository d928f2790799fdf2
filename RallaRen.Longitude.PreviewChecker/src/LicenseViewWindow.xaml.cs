/*
 * Code-behind of the license window, whose layout is loaded from its XAML.
 */
using System.Windows;

namespace RallaRen.Longitude.PreviewChecker
{
    public partial class LicenseViewWindow : Window
    {
        public LicenseViewWindow()
        {
            InitializeComponent();
        }
    }
}
