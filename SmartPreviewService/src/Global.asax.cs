/*
 * Runs once at application start to customize thread settings through ThreadPoolUtils, passing the
 * logger's Info method; any failure is logged as an error instead of propagating.
 */
using System;
using SmartPreview.Common.Utils;
using SmartPreviewService.Logging;

namespace SmartPreviewService
{
    public class Global : System.Web.HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            try
            {
                ThreadPoolUtils.CustomizeThreads(PreviewLogger.Instance.Info);
            }
            catch (Exception ex)
            {
                PreviewLogger.Instance.Error("Application_Start: ", ex);
            }
        }
    }
}
