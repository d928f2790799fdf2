/*
 * Main window code-behind that creates the window's view model and, once the window has loaded,
 * moves keyboard focus to the first focusable control.
 */
using System.Windows;
using RallaRen.Longitude.PreviewChecker.Models;

namespace RallaRen.Longitude.PreviewChecker
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // The window's Dispatcher is what lets search handlers update this model from other
            // threads.
            DataContext = new PreviewCheckerModel(this.Dispatcher);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.First));
        }
    }
}
