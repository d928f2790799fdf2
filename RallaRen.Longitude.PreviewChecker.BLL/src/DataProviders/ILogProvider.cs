/*
 * Contract for any source that supplies a list of log file paths.
 */
namespace RallaRen.Longitude.PreviewChecker.BLL.DataProviders
{
    public interface ILogProvider
    {
        string[] GetLogFiles();
    }
}
