/*
 * Hosts a SharePoint IIS web service application that keeps string settings with the farm object
 * and forwards each WCF operation to a DocumentViewerServiceImpl. Create builds and saves the
 * application, adds http and https endpoints, and records the pool name. Each operation passes
 * through Execute, ExecuteStruct or the void Execute. These obtain the shared static
 * UnityContainerLoader, which is built once from the web.config in the service install folder,
 * create a fresh DocumentViewerServiceImpl, run the call, log its duration and rethrow any
 * exception as a fault. Provision and Unprovision wrap the base work in saved status changes.
 */
using RallaRen.Library.DAL.Interface;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.AccessControl;
using Microsoft.SharePoint.Utilities;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Runtime.InteropServices;
using RallaRen.LongitudePreviewServices.Logger;
using RallaRen.LongitudePreviewServices.PreviewService;
using System.Reflection;
using System.IO;
using System.ServiceModel;
using RallaRen.Longitude.Logging;
using RallaRen.LongitudePreviewServices.LongitudeService.Utilities;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using System.ServiceModel.Activation;
using System.Diagnostics;
using RallaRen.DocumentPreview.WebServices.DTO;
using RallaRen.DocumentPreview.WebServices.DTO.ResearchNotebook;
using RallaRen.Library.Entities;
using RallaRen.PreviewConsumption.Common;
using RallaRen.LongitudePreviewServices.Common.Contracts;
using System.Web.Configuration;

namespace RallaRen.LongitudePreviewServices.LongitudeService
{
	[Guid("366BD0D8-A3D4-4B9D-B26B-5003C96DD752")]
	[IisWebServiceApplicationBackupBehavior]
	public sealed class LongitudePreviewServiceApplication : SPIisWebServiceApplication, ILongitudePreviewServiceApplication
	{
		/// <summary>
		/// Both constructors create this dictionary, so it is never null, and the Persisted
		/// attribute stores it with the application object.
		/// </summary>
		[Persisted]
		private readonly Dictionary<string, string> m_Settings;
		/// <summary>
		/// Static, so once InitializeUnityContainer has built it, one loader is shared by every
		/// instance in the process; Logger reads it as well.
		/// </summary>
		private static UnityContainerLoader m_UnityContainerLoader;

		/// <summary>
		/// Replaced at the start of every Execute variant; the operation lambdas read this field
		/// only when invoked, so they see the instance just created.
		/// </summary>
		private DocumentViewerServiceImpl m_PreviewServiceApplicationInternal;

		public LongitudePreviewServiceApplication()
		{
			m_Settings = new Dictionary<string, string>();
		}

		public LongitudePreviewServiceApplication(string name, LongitudePreviewService service, SPIisWebServiceApplicationPool applicationPool)
			: base(name, service, applicationPool)
		{
			m_Settings = new Dictionary<string, string>();
		}
		public override string DisplayName
		{
			get
			{
				return string.Format("Smart Previews Service {0}", Name);
			}
		}
		public override string TypeName
		{
			get
			{
				return "Smart Previews Service Application";
			}
		}
		public override Guid ApplicationClassId
		{
			get
			{
				// Returns the same value as the class's Guid attribute.
				return new Guid("366BD0D8-A3D4-4B9D-B26B-5003C96DD752");
			}
		}
		public override Version ApplicationVersion
		{
			get
			{
				return new Version("1.0.0.0");
			}
		}
		public Dictionary<string, string> Settings
		{
			get
			{
				return m_Settings;
			}
		}
		public Dictionary<string, string> GetPreviewServiceSettings()
		{
			return m_Settings;
		}
		public override SPAdministrationLink ManageLink
		{
			get
			{
				return new SPAdministrationLink("/_admin/ZaltatecCache/ManageServiceApplication.aspx?ID=" + Id);
			}
		}

		public override SPAdministrationLink PropertiesLink
		{
			get
			{
				return new SPAdministrationLink("/_admin/ZaltatecCache/CreateServiceApplication.aspx?ID=" + Id);
			}
		}

		public static LongitudePreviewServiceApplication Create(string name, LongitudePreviewService service, SPIisWebServiceApplicationPool applicationPool)
		{
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}
			if (null == service)
			{
				throw new ArgumentNullException("service");
			}
			if (null == applicationPool)
			{
				throw new ArgumentNullException("applicationPool");
			}

			var application = new LongitudePreviewServiceApplication(name, service, applicationPool);
			// The first Update saves the new object before endpoints are attached to it; the
			// second Update saves the endpoints.
			application.Update();

			application.AddServiceEndpoint("http", SPIisWebServiceBindingType.Http);
			application.AddServiceEndpoint("https", SPIisWebServiceBindingType.Https, "secure");
			application.Update();

			// Records the pool name under ApplicationPoolName in the settings dictionary, after
			// the last Update call.
			application.UpdateSettingInternal("ApplicationPoolName", applicationPool.Name);

			return application;
		}

		public override void Provision()
		{
			// Status is saved before and after the base work, so Provisioning is visible while it
			// runs; if base.Provision throws, the stored status stays Provisioning.
			Status = SPObjectStatus.Provisioning;
			Update();

			base.Provision();

			Status = SPObjectStatus.Online;
			Update();
		}

		public override void Unprovision(bool deleteData)
		{
			// Mirrors Provision: Unprovisioning is saved first, and Disabled only after
			// base.Unprovision returns.
			Status = SPObjectStatus.Unprovisioning;
			Update();

			base.Unprovision(deleteData);

			Status = SPObjectStatus.Disabled;
			Update();
		}

		/// <summary>
		/// Reads the static loader, which each Execute variant sets before it logs.
		/// </summary>
		public ILongitudeLog Logger => m_UnityContainerLoader.LogManager.GetLogger(typeof(LongitudePreviewServiceApplication));

		protected override string DefaultEndpointName
		{
			get
			{
				return "http";
			}
		}
		protected override string InstallPath
		{
			get
			{
				return SPUtility.GetGenericSetupPath(@"WebServices\ZaltatecCache");
			}
		}
		protected override string VirtualPath
		{
			get
			{
				return "SmartPreviewsService.svc";
			}
		}
		protected override SPNamedCentralAdministrationRights[] AdministrationAccessRights
		{
			get
			{
				return new[]
				{
					SPNamedCentralAdministrationRights.FullControl
				};
			}
		}
		protected override SPNamedIisWebServiceApplicationRights[] AccessRights
		{
			get
			{
				return new[]
				{
					SPNamedIisWebServiceApplicationRights.FullControl
				};
			}
		}

		public DocumentPackageData DownloadDocument(string documentUri, string[] requestedProperties, PreviewVersionData excludePreviewVersion, string applicationProxyName)
		{
			List<string> modifiedRequestedProperties = requestedProperties.ToList();
			// Exact, case-sensitive match: OriginalPath is appended only when the caller did not
			// already request it.
			if (modifiedRequestedProperties.Where(p => p.Equals("OriginalPath")).FirstOrDefault() == null)
			{
				modifiedRequestedProperties.Add("OriginalPath");
			}
			if (ConnectorServiceApplicationExists())
			{
				// Appended whenever the farm has the connector proxy, even if the caller already
				// listed this property.
				modifiedRequestedProperties.Add("escbasecrawlurl");
			}

			// WCF creates this instance for the call, without the stored settings: PreviewServiceUrl is read from the
			// farm's application of the calling proxy's name. A missing key throws KeyNotFoundException inside Execute
			// and reaches the client as a fault.
			return Execute<DocumentPackageData>(() => m_PreviewServiceApplicationInternal.DownloadDocument(documentUri, modifiedRequestedProperties.ToArray(), excludePreviewVersion, ServiceHelper.GetServiceApplication(applicationProxyName).m_Settings["PreviewServiceUrl"], applicationProxyName));
		}
		public void QueuedGeneration(string queuedData)
		{
			Execute(() => m_PreviewServiceApplicationInternal.QueuedGeneration(queuedData));
		}

		private bool ConnectorServiceApplicationExists()
		{
			// Matches the proxy by its full type name string, so its assembly need not be
			// referenced.
			return SPFarm.Local.ServiceProxies.Where(p => p.GetType().FullName == "SPWorks.Search.ServiceApp.Client.ConnectorFrameworkServiceProxy").Any();
		}

		public DocumentPageData DownloadPage(string documentUri, int luceneDocumentId, int pageNumber, List<string> existingResourceIds)
		{
			return Execute<DocumentPageData>(() => m_PreviewServiceApplicationInternal.DownloadPage(documentUri, luceneDocumentId, pageNumber, existingResourceIds));
		}

		public void TrackAction(ActionData action)
		{
			Execute(() => m_PreviewServiceApplicationInternal.TrackAction(action));
		}

		public List<PropertyData> GetDocumentProperties(string documentUri, string[] requestedProperties, string applicationProxyName)
		{
			return Execute(() => m_PreviewServiceApplicationInternal.GetDocumentProperties(documentUri, requestedProperties, applicationProxyName));
		}

		public string GetItemsPreviewExist(string[] documentUris, string applicationProxyName)
		{
			return Execute(() => m_PreviewServiceApplicationInternal.GetItemsPreviewExist(documentUris, applicationProxyName));
		}

		public byte[] GetThumbnail(string documentId,
			int luceneDocumentId,
			int pageId,
			int thumbnailXDimension,
			int thumbnailYDimension)
		{
			return Execute(() => m_PreviewServiceApplicationInternal.GetThumbnail(documentId, luceneDocumentId, pageId, thumbnailXDimension, thumbnailYDimension));
		}

		public List<ReviewData> GetReviews(string documentUri)
		{
			return Execute(() => m_PreviewServiceApplicationInternal.GetReviews(documentUri));
		}

		public ReviewData PublishReview(string documentUri, PublishReviewData data)
		{
			return Execute(() => m_PreviewServiceApplicationInternal.PublishReview(documentUri, data));
		}

		/// Research Notebook Start

		public List<NotebookPageData> GetResearchNotebook(string searchTag)
		{
			return Execute(() => m_PreviewServiceApplicationInternal.GetResearchNotebook(searchTag));
		}

		public NotebookPageData AddSnippetToResearchNotebook(NotebookPageKeyData pageID, string snippetHtml, string previewGenServiceUrl)
		{
			return Execute(() => m_PreviewServiceApplicationInternal.AddSnippetToResearchNotebook(pageID, snippetHtml, previewGenServiceUrl));
		}

		public NotebookPageData AddPageToResearchNotebook(NotebookPageKeyData pageID)
		{
			return Execute(() => m_PreviewServiceApplicationInternal.AddPageToResearchNotebook(pageID));
		}

		public void AddTagsToResearchNotebook(NotebookPageKeyData pageID, string tagsList)
		{
			Execute(() => m_PreviewServiceApplicationInternal.AddTagsToResearchNotebook(pageID, tagsList));
		}

		public string GetTagsOfResearchNotebook(NotebookPageKeyData pageID)
		{
			return Execute(() => m_PreviewServiceApplicationInternal.GetTagsOfResearchNotebook(pageID));
		}

		public List<ResearchNotebookTagInfo> GetAvailableTags()
		{
			return Execute(() => m_PreviewServiceApplicationInternal.GetAvailableTags());
		}

		public void DeletePageFromResearchNotebook(NotebookPageKeyData pageID)
		{
			Execute(() => m_PreviewServiceApplicationInternal.DeletePageFromResearchNotebook(pageID));
		}

		public void ChangePageOrderInResearchNotebook(List<NotebookPageKeyData> pageKeys)
		{
			Execute(() => m_PreviewServiceApplicationInternal.ChangePageOrderInResearchNotebook(pageKeys));
		}

		public void CleanResearchNotebook()
		{
			Execute(() => m_PreviewServiceApplicationInternal.CleanResearchNotebook());
		}

		public string ExportResearchNotebookToZip(string selectedWorkspaceItems)
		{
			return Execute(() => m_PreviewServiceApplicationInternal.ExportResearchNotebookToZip(selectedWorkspaceItems));
		}

		public string ExportResearchNotebookToWord(string selectedWorkspaceItems)
		{
			return Execute(() => m_PreviewServiceApplicationInternal.ExportResearchNotebookToWord(selectedWorkspaceItems));
		}
		public string ExportResearchNotebookToPowerPoint(string selectedWorkspaceItems)
		{
			return Execute(() => m_PreviewServiceApplicationInternal.ExportResearchNotebookToPowerPoint(selectedWorkspaceItems));
		}

		public string ExportResearchNotebookToExcel(string templateUri, string[] documentProperties, string applicationProxyName, string selectedWorkspaceItems)
		{
			var workspaceObjects = new List<ExcelExportableWorkspaceObject>();
			if (!string.IsNullOrEmpty(selectedWorkspaceItems))
			{
				// A list such as "3,7" yields two objects with ids 3 and 7, and each gets its own
				// dictionary mapping every requested property to "". Parsing happens before
				// Execute, so a non-numeric id throws FormatException rather than a fault.
				foreach (var item in selectedWorkspaceItems.Split(',').Select(x => Convert.ToInt32(x)))
				{
					var properties = documentProperties.ToDictionary(x => x, x => "");
					workspaceObjects.Add(new ExcelExportableWorkspaceObject(item, properties));
				}
			}
			// GetTemplateInstallPath runs inside the lambda, so a template outside the setup
			// folder also reaches the client as a fault.
			return Execute(() => m_PreviewServiceApplicationInternal.ExportResearchNotebookToExcel(GetTemplateInstallPath(templateUri), applicationProxyName, workspaceObjects.ToArray()));
		}

		public byte[] DownloadFile(string token)
		{
			return Execute(() => m_PreviewServiceApplicationInternal.DownloadFile(token));
		}

		public IndexMetadata GetIndexMetadata(string documentUri)
		{
			return Execute(() => m_PreviewServiceApplicationInternal.GetIndexMetadata(documentUri));
		}

		public Dictionary<string, ActionType> GetPreviewsStatuses(List<DocumentInformation> documentInformation)
		{
			return Execute(() => m_PreviewServiceApplicationInternal.GetPreviewsStatuses(documentInformation));
		}

		public SearchServiceType GetSearchServiceType()
		{
			// Value-type results go through ExecuteStruct, because Execute<T> accepts only
			// reference types.
			return ExecuteStruct(() => m_PreviewServiceApplicationInternal.GetSearchServiceType());
		}

		public bool IsClassExist(string className, string assemblyName)
		{
			try
			{
				// Loads the assembly and looks up the type case-insensitively with elevated
				// privileges; throwOnError makes a missing type throw.
				SPSecurity.RunWithElevatedPrivileges(delegate ()
				{
					Type t = Assembly.Load(assemblyName).GetType(className, true, true);
					if (!typeof(Fetcher).IsAssignableFrom(t))
						throw new Exception("Type found is not fetcher").CreateFaultException();
				});
				return true;
			}
			catch (Exception ex)
			{ throw new Exception("Type not found: " + ex.Message).CreateFaultException(); }
		}
		internal bool CheckCentralAdministrationRights(SPCentralAdministrationRights rights)
		{
			return base.CheckAdministrationAccess(rights);
		}

		internal string ReadSettingInternal(string key)
		{
			// A missing key yields null instead of throwing, unlike the direct indexer read in
			// DownloadDocument.
			if (!m_Settings.ContainsKey(key))
			{
				return null;
			}
			return m_Settings[key];
		}
		internal T Execute<T>(Func<T> operation) where T : class
		{
			T output;

			try
			{
				// Timing starts before container setup, so the first call in a process also counts
				// the cost of building the loader.
				Stopwatch timeExecution = Stopwatch.StartNew();
				m_UnityContainerLoader = InitializeUnityContainer();
				m_PreviewServiceApplicationInternal = new DocumentViewerServiceImpl(m_UnityContainerLoader);

				output = operation.Invoke();

				timeExecution.Stop();

				Logger.Info($"Time taken for {operation.Method.Name} from LongitudePreviewService: {timeExecution.Elapsed.TotalMilliseconds}ms");
			}
			catch (Exception ex)
			{
				// Any exception, including one from setup or logging, is converted by
				// CreateFaultException and thrown; only successful calls are logged.
				throw ex.CreateFaultException();
			}

			return output;
		}

		/// <summary>
		/// Same steps as Execute&lt;T&gt;, for value-type results.
		/// </summary>
		internal T ExecuteStruct<T>(Func<T> operation) where T : struct
		{
			T output;

			try
			{
				Stopwatch timeExecution = Stopwatch.StartNew();
				m_UnityContainerLoader = InitializeUnityContainer();
				m_PreviewServiceApplicationInternal = new DocumentViewerServiceImpl(m_UnityContainerLoader);

				output = operation.Invoke();

				timeExecution.Stop();

				Logger.Info($"Time taken for {operation.Method.Name} from LongitudePreviewsService: {timeExecution.Elapsed.TotalMilliseconds}ms");
			}
			catch (Exception ex)
			{
				throw ex.CreateFaultException();
			}

			return output;
		}

		/// <summary>
		/// Same steps, for operations that return nothing.
		/// </summary>
		internal void Execute(Action operation)
		{
			try
			{
				Stopwatch timeExecution = Stopwatch.StartNew();
				m_UnityContainerLoader = InitializeUnityContainer();
				m_PreviewServiceApplicationInternal = new DocumentViewerServiceImpl(m_UnityContainerLoader);

				operation.Invoke();

				timeExecution.Stop();

				Logger.Info($"Time taken for {operation.Method.Name} from LongitudePreviewService: {timeExecution.Elapsed.TotalMilliseconds}ms");
			}
			catch (Exception ex)
			{
				throw ex.CreateFaultException();
			}
		}
		internal void UpdateSettingInternal(string key, string value)
		{
			// Adds the key or overwrites it; only the in-memory dictionary changes here.
			if (m_Settings.ContainsKey(key))
			{
				m_Settings[key] = value;
				return;
			}
			m_Settings.Add(key, value);
		}
		internal void DeleteSettingInternal(string key)
		{
			// Missing keys are ignored.
			if (m_Settings.ContainsKey(key))
			{
				m_Settings.Remove(key);
			}
		}
		public UnityContainerLoader InitializeUnityContainer()
		{
			// The loader is built only while the static field is null, so later calls reuse the
			// container configured under Repositories.SqlServer.
			if (m_UnityContainerLoader == null)
			{
				m_UnityContainerLoader = new UnityContainerLoader(OpenConfiguration("web.config"));
				m_UnityContainerLoader.LoadContainer("Repositories.SqlServer");
			}
			return m_UnityContainerLoader;
		}

		private static string GetTemplateInstallPath(string templateUri)
		{
			// The trailing separator means a sibling folder that shares the prefix, such as
			// C:\SetupOther beside root C:\Setup\, fails the check below.
			string rootPath = Path.GetFullPath(SPUtility.GetGenericSetupPath(string.Empty)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			// Forward slashes become backslashes, then the leading backslash is removed so the
			// template is combined under the setup path. GetFullPath resolves ".." segments before
			// the root check.
			string templatePath = Path.GetFullPath(GetWebSiteInstallPath(templateUri.Replace("/", @"\").TrimStart('\\')));
			// Compared ordinally, ignoring case; for example, "../../x.xlsx" resolves above the
			// setup folder and is rejected.
			if (!templatePath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
			{
				throw new ArgumentException("Template path is outside the setup folder.", "templateUri");
			}
			return templatePath;
		}

		private static string GetWebSiteInstallPath(string path)
		{
			string genericSetupPath = SPUtility.GetGenericSetupPath(path);
			// An empty result means the install path could not be resolved.
			if (string.IsNullOrEmpty(genericSetupPath))
			{
				throw new InvalidOperationException("SPResource.GetString(Strings.WebServicesInstallPathNotFoundErrorText)");
			}
			return genericSetupPath;
		}

		internal Configuration OpenConfiguration(string locationSubPath)
		{
			string webSiteInstallPath = GetWebSiteInstallPath(@"WebServices\ZaltatecCache");
			WebConfigurationFileMap webConfigurationFileMap = new WebConfigurationFileMap();
			// Maps the virtual root to the service install folder, so the web.config there is
			// opened as the root configuration.
			webConfigurationFileMap.VirtualDirectories.Add("/", new VirtualDirectoryMapping(webSiteInstallPath, true));

			// The site argument is IisVirtualDirectoryPath up to one character before its first
			// backslash: for "ab\cd" that is "a". A path with no backslash makes Substring throw.
			return WebConfigurationManager.OpenMappedWebConfiguration(
				webConfigurationFileMap,
				"/",
				IisVirtualDirectoryPath.Substring(0, IisVirtualDirectoryPath.IndexOf(@"\", StringComparison.Ordinal) - 1),
				locationSubPath);
		}
	}
}
