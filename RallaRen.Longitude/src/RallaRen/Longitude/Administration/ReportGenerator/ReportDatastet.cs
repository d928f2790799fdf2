/*
 * Delegate for handlers that receive report progress events.
 */
namespace RallaRen.Longitude.Administration.ReportGenerator
{
    public delegate void ReportProgressEventHandler(object sender, ReportProgressEventArgs e);
}
