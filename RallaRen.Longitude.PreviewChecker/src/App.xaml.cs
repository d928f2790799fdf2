using System.Windows;

namespace RallaRen.Longitude.PreviewChecker
{
    public partial class App : Application
    {
    }
}
