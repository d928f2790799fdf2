/*
 * Names three logger kinds: the application logger and two preview components.
 */
using System.Web;

namespace SmartPreviewService.Logging
{
    public enum LoggerType
    {
        SmartPreviewApplicationLogger,
        PreviewComponent,
        PreviewConsumptionComponent
    }
}
