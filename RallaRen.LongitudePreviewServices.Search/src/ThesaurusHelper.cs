/*
 * Locates and loads the search thesaurus for the current site's language. The folder comes from
 * the registry: the current search context's name selects a key whose ApplicationPath value, plus
 * the Config suffix, forms a path prefix. The file name then appends the site culture's lower-case
 * three-letter Windows language name and ".xml". GetThesaurusDataSet reads that file and a schema
 * file with the same prefix into a DataSet and keeps it in the ASP.NET cache until the file
 * changes. Registry and file access run under SPSecurity.RunWithElevatedPrivileges.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Web;
using System.Web.Caching;
using RallaRen.Longitude.Logging;
using RallaRen.Longitude.Logging.SharePoint;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.SharePoint;
using Microsoft.Win32;

namespace RallaRen.LongitudePreviewServices.Search
{
    public class ThesaurusHelper
    {
        private static readonly ILongitudeLog m_Log = new ASLogManager().GetLogger(typeof(ThesaurusHelper));

        public const string ThesaurusCache = "xmlThesaurusFile";

        private const string SspPath = "SOFTWARE\\Microsoft\\Office Server\\12.0\\Search\\Applications\\";

        private const string Manager = "\\Gathering Manager";

        private const string Config = @"Config\ts";

        private const string Scheme = "schema.xml";

        /// <summary>
        /// Written only by IsThesaurusFile and holds the result of its latest check.
        /// </summary>
        private static bool m_IsThesaurusFile;

        /// <summary>
        /// Determines whether thesaurus file exists.
        /// </summary>
        public static bool IsThesaurusFile
        {
            get
            {
                // Re-resolves the path from the registry and site locale on every access, so the
                // answer follows configuration changes. A missing file is logged as an error.
                var path = GetThesuarusFilePath();
                m_IsThesaurusFile = File.Exists(path);
                if (!m_IsThesaurusFile)
                    m_Log.Error("File " + path + " doesn't exist.");
                return m_IsThesaurusFile;
            }
        }

        public static DataSet GetThesaurusDataSet()
        {
            return GetThesaurusDataSet(GetSharePointServerLocaleDetails());
        }

        public static DataSet GetThesaurusDataSet(string threeLetterWindowsLanguageName)
        {
            var thesaurusDs = new DataSet();
            var sspPath = GetSSPGUID();
            // Plain concatenation onto the prefix: for an en-US site the path ends in
            // Config\tsenu.xml, and the schema below ends in Config\tsschema.xml.
            var file = sspPath + threeLetterWindowsLanguageName + ".xml";
            // The key includes the full file path, so each language and search application gets
            // its own cache entry.
            var cacheKey = ThesaurusCache + file;
            // On a miss, the file is read and cached with a CacheDependency on it, so editing or
            // deleting the file evicts the entry and the next call reloads it.
            if (HttpRuntime.Cache[cacheKey] == null)
            {
                var scheme = sspPath + Scheme;
                SPSecurity.RunWithElevatedPrivileges(() =>
                                                         {
                                                             thesaurusDs.ReadXml(file);
                                                             thesaurusDs.ReadXmlSchema(scheme);
                                                         });
                HttpRuntime.Cache.Insert(cacheKey, thesaurusDs, new CacheDependency(file));
            }
            else
            {
                // Every caller receives the same cached DataSet instance, so changes made to it
                // are seen by later requests.
                thesaurusDs = (DataSet)HttpRuntime.Cache[cacheKey];
            }

            // GetXml serializes the whole DataSet, so it runs only when debug logging is enabled.
            if (m_Log.IsDebugEnabled)
            {
                var message = string.Format("Thesaurus DataSet is:\r\n{0}", thesaurusDs.GetXml());
                m_Log.Debug("GetThesaurusDataSet", message);
            }
            return thesaurusDs;
        }

        /// <summary>
        /// Returns the Sharepoint server Locale
        /// </summary>
        /// <returns></returns>
        public static string GetSharePointServerLocaleDetails()
        {
            CultureInfo cultureInfo = null;
            // Opens its own SPSite and SPWeb from the current web's URL and disposes both once the
            // locale has been read through SPRegionalSettings.
            using (var site = new SPSite(SPContext.Current.Web.Url))
            {
                using (var web = site.OpenWeb())
                {
                    cultureInfo = new System.Globalization.CultureInfo(
                        (int)new SPRegionalSettings(web).LocaleId);
                }  
            }

            m_Log.Debug(string.Format("SharePoint server locale: {0}", cultureInfo.ThreeLetterWindowsLanguageName.ToLower()));
            // For example, LocaleId 1033 (en-US) gives "enu", which callers append to the
            // thesaurus path prefix.
            return cultureInfo.ThreeLetterWindowsLanguageName.ToLower();
        }

        private static string GetSSPGUID()
        {
            var sspGUIDPath = string.Empty;
            RegistryKey registrykeyThesaurus = null;
            m_Log.Error("Trying to get SSP Guid.");
            SPSecurity.RunWithElevatedPrivileges(() =>
                                                     {
                                                         var regkeyLM = Registry.LocalMachine;
                                                         var context = SearchContext.Current;

                                                         if(context == null)
                                                             m_Log.Error("Current search context is null");
                                                         
                                                         // The search application's name selects its own
                                                         // subkey under SspPath.
                                                         sspGUIDPath = SspPath + context.Name + Manager;
                                                         try
                                                         {
                                                             registrykeyThesaurus = regkeyLM.OpenSubKey(sspGUIDPath, false);
                                                         }
                                                         catch (Exception ex)
                                                         {
                                                             m_Log.Error(
                                                                 "GetSSPGUID",
                                                                 "Exception occured in OpenSubKey method: " + ex);
                                                         }

                                                         // A key that cannot be opened is logged, and the
                                                         // lambda exits before reading ApplicationPath.
                                                         if (registrykeyThesaurus == null)
                                                         {
                                                             m_Log.Error("GetSSPGUID",
                                                                          "Registry key is null for this path: " +
                                                                          sspGUIDPath);
                                                             return;
                                                         }
                                                         // ApplicationPath plus Config forms the prefix that
                                                         // callers extend with a language name and ".xml".
                                                         sspGUIDPath = (string)registrykeyThesaurus.GetValue("ApplicationPath");
                                                         sspGUIDPath += Config;
                                                         registrykeyThesaurus.Close();
                                                         regkeyLM.Close();
                                                     });

            m_Log.Error("SSP Guid = " + sspGUIDPath);
            return sspGUIDPath;
        }

        /// <summary>
        /// Builds the same path that GetThesaurusDataSet() reads, for the existence check in
        /// IsThesaurusFile. Path.GetFullPath is used only to log the absolute form.
        /// </summary>
        private static string GetThesuarusFilePath()
        {
            // Get SSP Guid from registry
            var thesaurusFile = GetSSPGUID();
            thesaurusFile = thesaurusFile + GetSharePointServerLocaleDetails() + ".xml";
            m_Log.Info("ThesaurusFilePath: ", Path.GetFullPath(thesaurusFile));
            return thesaurusFile;
        }
    }
}
