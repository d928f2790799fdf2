/*
 * A user control that shows and saves whether OCR is enabled for pdf and tiff files. On first load
 * each box is checked if the manager's supported-type list contains that extension. Save writes
 * both flags back and logs any failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using RallaRen.Longitude.Import;
using Unity;

namespace WebAdmin.Controls
{

    public class ManageOCRFormats : UserControl
    {

        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(UrlMappingControl));

        /// <summary>
        /// Created once for the type from the connection string read at that moment, and shared by
        /// all instances.
        /// </summary>
        private static readonly OCRManager m_OCRManager = new OCRManager(RallaRen.Library.ConfigurationStorageDAL.ConfigurationStorageFactory.GetInstance(RallaRen.Longitude.Administration.ServerSettings.Current.Database.ConnectionString));

        protected CheckBox chkPdfEnabled;

        protected CheckBox chkTiffEnabled;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                List<string> enabledExtensions = m_OCRManager.GetOCRSupportingFileTypes();

                chkPdfEnabled.Checked = enabledExtensions.Contains("pdf");
                chkTiffEnabled.Checked = enabledExtensions.Contains("tiff");
            }
        }

        public void Save()
        {
            try
            {
                m_OCRManager.SetFileExtensionOCRStatus("pdf", chkPdfEnabled.Checked);
                m_OCRManager.SetFileExtensionOCRStatus("tiff", chkTiffEnabled.Checked);
            }
            catch (Exception ex)
            {
                m_Log.Error("Error occured while OCR setting are being updated.",ex);
            }
        }

    }

}
