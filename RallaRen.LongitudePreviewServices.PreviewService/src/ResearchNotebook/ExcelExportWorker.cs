/*
 * Builds a spreadsheet of the selected research notebook items and fills a downloaded template
 * with it. Export first turns the notebook pages into a DataTable through GetExportData. It then
 * fetches the template file through a DownloadManager and hands both to
 * ExcelHelper.ExportToTemplate. GetExportData keeps one row per distinct document page, with three
 * fixed columns followed by metadata columns, and it asks the document service for metadata values
 * when a selected item carries only empty ones. Failures in either stage are logged rather than
 * thrown, so Export always reaches the template step.
 */
using RallaRen.Library.Entities;
using RallaRen.Longitude.Common.FileDownload;
using RallaRen.Longitude.Common.OpenXml;
using RallaRen.Longitude.Logging;
using RallaRen.PreviewConsumption.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;

namespace RallaRen.LongitudePreviewServices.PreviewService.ResearchNotebook
{
    public class ExcelExportWorker : IExportWorker
    {
        /// <summary>
        /// Column names paired with the captions shown for the three fixed columns.
        /// </summary>
        private const string HeaderDocumentUri = "DocumentURI";
        private const string CaptionDocumentUri = "Document URI";
        private const string HeaderPageNumber = "PageNumber";
        private const string CaptionPageNumber = "Page Number";
        private const string HeaderDocumentTitle = "DocumentTitle";
        private const string CaptionDocumentTitle = "File Name";

        private readonly string m_Template;
        private readonly UnityContainerLoader m_UnityContainerLoader;
        private readonly ILongitudeLog m_Log;
        private readonly DocumentViewerServiceImpl m_Service;
        private readonly string m_applicationProxyName;
        /// <summary>
        /// Items chosen for export. GetExportData writes fetched metadata values back into their
        /// MetadataProperties dictionaries.
        /// </summary>
        private ExcelExportableWorkspaceObject[] m_SelectedWorkspaceItems;

        /// <summary>
        /// Resolves the logger from the container and builds its own document service instance,
        /// which GetExportData uses to fetch missing metadata.
        /// </summary>
        public ExcelExportWorker(string templateUri, UnityContainerLoader unityContainerLoader, string applicationProxyName, ExcelExportableWorkspaceObject[] selectedWorkspaceItems)
        {
            m_UnityContainerLoader = unityContainerLoader;
            m_Log = m_UnityContainerLoader.LogManager.GetLogger(typeof(ExcelExportWorker));
            this.m_Template = templateUri;
            m_Service = new DocumentViewerServiceImpl(m_UnityContainerLoader);
            this.m_applicationProxyName = applicationProxyName;
            m_SelectedWorkspaceItems = selectedWorkspaceItems;
        }

        public byte[] Export(List<NotebookPage> pages, IDownloadProxy downloadProxy)
        {
            // If GetExportData throws, this empty table, with no columns, is what gets exported.
            DataTable dataTable = new DataTable();
            try
            {
                dataTable = GetExportData(pages, this.m_applicationProxyName);
            }
            catch (Exception ex)
            {
                m_Log.Error("Error during GetExportData: " + ex);
            }
            // Stays null until the download event fires; the polling loop below watches it.
            byte[] template = null;

            try
            {
                DownloadManager downloadManager = new DownloadManager(m_UnityContainerLoader.FetcherManager);
                
                downloadManager.RegisterProxy(downloadProxy);
                // The handler copies the stream into the template array with one Read call and
                // closes the stream. Assigning template ends the wait loop.
                downloadManager.FileDownloaded += (sender, args) =>
                {
                    template = new byte[args.Stream.Length];
                    args.Stream.Read(template, 0, template.Length);
                    args.Stream.Close();
                };

                downloadManager.DownloadFiles(new Dictionary<Uri, string> { { new Uri(m_Template), string.Empty } });
                // Polls at most 10 times at 500 ms each, so the wait is capped at about 5 seconds,
                // which matches the timeout message.
                int count = 10;
                while (template == null && count > 0)
                {
                    Thread.Sleep(500);
                    count--;
                }
                if (template == null)
                {
                    throw new TimeoutException("Exceeded template download time of 5 seconds. Make sure that 'File System' fetcher is configured!");
                }
            }
            catch (Exception ex)
            {
                // The timeout and any download error are only logged, and template is then passed
                // on to ExportToTemplate as it stands, possibly null.
                m_Log.Error("Error during downloading template: " + ex);
            }

            return ExcelHelper.ExportToTemplate(dataTable, template);
        }
        private DataTable GetExportData(List<NotebookPage> notebookPages, string applicationProxyName)
        {
            m_Log.Debug("[GetExportData] Method called.");
            //
            // Generate data table
            //
            DataTable result = new DataTable();
            // The order of these Add calls fixes the positions used below: column 0 holds the URI,
            // column 1 the title and column 2 the page number.
            result.Columns.Add(new DataColumn(HeaderDocumentUri, typeof(string)) { Caption = CaptionDocumentUri });
            result.Columns.Add(new DataColumn(HeaderDocumentTitle, typeof(string)) { Caption = CaptionDocumentTitle });
            result.Columns.Add(new DataColumn(HeaderPageNumber, typeof(string)) { Caption = CaptionPageNumber });

            // With no selected items, the table still has its three columns but no rows.
            if (!m_SelectedWorkspaceItems.Any())
            {
                m_Log.Debug("[GetExportData] List of workspace items to export is empty, exiting.");
                return result;
            }

            // Add metadata columns if there are any metadata properties
            foreach (string metadataPropertyName in this.m_SelectedWorkspaceItems.First().MetadataProperties.Select(x => x.Key))
            {
                // Columns come only from the first selected item's keys. Keys that appear only on
                // later items get no column and are dropped at the Contains check further down.
                result.Columns.Add(metadataPropertyName, typeof(string));
            }

            //
            // Process workspace items
            // 
            foreach (var workspaceItem in this.m_SelectedWorkspaceItems)
            {
                // Find a notebook page with requested index
                var currentWorkspaceItem = notebookPages.FirstOrDefault(x => x.Order == (workspaceItem.WorkspaceObjectIndex));

                // Items whose index matches no page Order are skipped. When several pages share an
                // Order, FirstOrDefault takes the first one.
                if (currentWorkspaceItem == null)
                {
                    m_Log.Debug("GetExportData", $"Could not find workspace object with order {workspaceItem.WorkspaceObjectIndex}, skipping.");
                    continue;
                }

                // Ingore workspace items with already added info
                bool isProcessed = result.Rows.Cast<DataRow>().Any(x => (string)x[0] == currentWorkspaceItem.DocumentUri && (string)x[2] == currentWorkspaceItem.PageNumber.ToString());
                // The duplicate check compares the URI in column 0 and the page text in column 2,
                // so selecting the same document page twice adds only one row.
                if (isProcessed) continue;

                DataRow row = result.NewRow();
                row[0] = currentWorkspaceItem.DocumentUri;
                row[1] = currentWorkspaceItem.DocumentTitle;
                // A page number of -1 is written as the text "Full Document". Any other number is
                // stored in the string column as its digits.
                if (currentWorkspaceItem.PageNumber == -1)
                    row[2] = "Full Document";
                else
                    row[2] = currentWorkspaceItem.PageNumber;
                // The row is added before metadata is read, so if metadata retrieval fails the row
                // stays in the table with empty metadata cells.
                result.Rows.Add(row);
                try
                {
                    // Get metadata properties for the row
                    if (workspaceItem.MetadataProperties.Any())
                    {
                        // When every value is empty, only these property names are requested from
                        // the document service. Each returned raw value is deserialized and stored
                        // back into the item's dictionary as text.
                        if (workspaceItem.MetadataProperties.All(x => string.IsNullOrEmpty(x.Value)))
                        {
                            string[] propertyNames = workspaceItem.MetadataProperties.Select(x => x.Key).ToArray();

                            // It means that these metadata properties were added from UI when some items were not loaded yet.
                            var properties = m_Service.GetDocumentProperties(currentWorkspaceItem.DocumentUri, propertyNames, this.m_applicationProxyName);
                            foreach (var property in properties)
                            {
                                // Returned properties whose names were not requested are ignored.
                                if (workspaceItem.MetadataProperties.ContainsKey(property.Name))
                                {
                                    using (MemoryStream memoryIn = new MemoryStream(property.RawValue))
                                    {
                                        var propertyValue = DocumentPreview.Common.PropertyValue.Deserialize(memoryIn);
                                        workspaceItem.MetadataProperties[property.Name] = ConvertValueToString(propertyValue.Value);
                                    }
                                }
                            }
                        }

                        foreach (var metadataProperty in workspaceItem.MetadataProperties)
                        {
                            // Keys without a matching column, meaning those missing from the first
                            // item, are skipped.
                            if (result.Columns.Contains(metadataProperty.Key))
                            {
                                row[metadataProperty.Key] = ConvertValueToString(metadataProperty.Value);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged for each item with the requested property names and the
                    // document URI, and processing then continues with the next item.
                    m_Log.Error(string.Format("Can't get requested properties ({0}) for the document ({1})", string.Join(" , ", workspaceItem.MetadataProperties.Select(x => x.Key).ToArray()), currentWorkspaceItem.DocumentUri), ex);
                }
            }
            return result;
        }
        // Converts object to string value. For array properties converts each item with ';' delimiter
        private static string ConvertValueToString(object value)
        {
            if (value == null)
                return string.Empty;

            // Each array element is followed by "; ". For example, an array {"a", "b"} yields "a;
            // b; ", with the delimiter after the last item as well.
            if (value.GetType().IsArray)
            {
                var stringBuilder = new System.Text.StringBuilder();
                foreach (var item in (Array)value)
                {
                    stringBuilder.AppendFormat("{0}; ", item);
                }
                return stringBuilder.ToString();
            }
            else
            {
                return value.ToString();
            }
        }
    }
}
