/*
 * Exposes to client script one check of whether a file extension is supported for OCR, passing
 * each call to a single OCRManager shared by all requests.
 */
using RallaRen.Library.ConfigurationStorageDAL;
using RallaRen.Longitude.Administration;
using RallaRen.Longitude.Import;
using log4net;
using System;
using System.ComponentModel;
using System.Web.Script.Services;
using System.Web.Services;

namespace WebAdmin.Services
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    [ScriptService]
    public class OCRService : System.Web.Services.WebService
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(OCRService));
        /// <summary>
        /// Built once when the type initializes, from the configured database connection string,
        /// and reused by every request after that.
        /// </summary>
        private static readonly OCRManager m_OCRManager = new OCRManager(ConfigurationStorageFactory.GetInstance(ServerSettings.Current.Database.ConnectionString));
        [WebMethod]
        public bool GetStatus(string extension)
        {
            // Returns false both for an unsupported extension and when the check throws, so
            // callers cannot tell the two cases apart.
            try
            {
               return m_OCRManager.IsFileTypeSupported(extension);
            }
            catch(Exception ex)
            {
                m_Log.Error("Error occured while file extension parsing.", ex);
            }

            return false;
        }
    }
}
