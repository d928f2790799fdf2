/*
 * Exposes a script-callable ASMX web service, used while configuring the item preview plugin, that
 * turns a Windows locale identifier into a culture name. The service class builds one Unity
 * container per AppDomain from the "unity" configuration section. On each construction it resolves
 * a viewer property handler and a log manager from that container and passes both to
 * DocumentLibraryPluginSettingsImpl, which does the work. Because the Impl class takes its
 * dependencies as constructor arguments, it can be built without the web service or configuration.
 */
using RallaRen.Library.DocumentPreviewSettings.Interface;
using RallaRen.Longitude.Logging;
using Unity;
using Microsoft.Practices.Unity.Configuration;
using System.Configuration;
using System.Web.Script.Services;
using System.Web.Services;
using System.Globalization;

namespace RallaRen.Longitude.DocumentPreviewWebService
{
    [WebService(Namespace = "http://www.previewvendor.example/Longitude")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [ScriptService]
    public class DocumentLibraryPluginSettings : WebService
    {
        private IViewerPropertyHandler viewerPropertyHandler;
        private ILogManager m_LogManager;
        private DocumentLibraryPluginSettingsImpl docLibraryPluginSettingsImpl;

        public DocumentLibraryPluginSettings()
        {
            // The static container is initialized when the type is first used, so it exists before
            // this constructor runs; Unity throws if the configuration maps no type to the
            // interface.
            viewerPropertyHandler = m_UnityContainer.Resolve<IViewerPropertyHandler>();
            m_LogManager = m_UnityContainer.Resolve<ILogManager>();
            docLibraryPluginSettingsImpl = new DocumentLibraryPluginSettingsImpl(viewerPropertyHandler, m_LogManager);
        }

        #region Longitude Configuration Properties


        /// <summary>
        /// This is a web service that is called when the item preview plugin is being configured.  It returns the 
        /// culture name for the given LCID.
        /// </summary>
        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public string GetCultureNameFromLcid(int lcid)
        {
            return docLibraryPluginSettingsImpl.GetCultureNameFromLcid(lcid);
        }

        private static IUnityContainer GetUnityContainer()
        {
            UnityContainer result = new UnityContainer();
            // The cast yields null when there is no "unity" section, and Configure then throws;
            // since this runs from a static field initializer, that surfaces as a
            // TypeInitializationException and the service cannot be constructed.
            UnityConfigurationSection section = (UnityConfigurationSection)ConfigurationManager.GetSection("unity");
            section.Configure(result);
            return result;
        }

        private static readonly IUnityContainer m_UnityContainer = GetUnityContainer();

        #endregion
    }

    public class DocumentLibraryPluginSettingsImpl
    {
        private const string LongitudeThemePropertyName = "LongitudeCustomThemeURL";
        private readonly ILongitudeLog m_Log;
        private IViewerPropertyHandler m_ViewerPropertyHandler;

        public DocumentLibraryPluginSettingsImpl(IViewerPropertyHandler viewerPropertyHandler, ILogManager logManager)
        {
            this.m_ViewerPropertyHandler = viewerPropertyHandler;
            this.m_Log = logManager.GetLogger("DocumentLibraryPluginSettingsImpl");

        }

        public string GetCultureNameFromLcid(int lcid)
        {
            // ToString on CultureInfo yields the culture name, so 1033 gives "en-US"; an LCID the
            // platform does not know makes the constructor throw, and nothing here catches it.
            var cultureInfo = new CultureInfo(lcid);

            return cultureInfo.ToString();
        }

    }
}
