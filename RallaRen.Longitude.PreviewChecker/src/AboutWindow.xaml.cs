/*
 * Code-behind of the About window; its content comes from the XAML markup.
 */
using System.Windows;

namespace RallaRen.Longitude.PreviewChecker
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }
    }
}
