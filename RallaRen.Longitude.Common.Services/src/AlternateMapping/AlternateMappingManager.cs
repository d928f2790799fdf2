using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RallaRen.Library.ConfigurationStorageDAL;

namespace RallaRen.Longitude.Common.AlternateMapping
{
    /// <summary>
    /// Maps the URL a document is searched under to the URL it was indexed (and previewed) under,
    /// by the AlternateMapping table of the configuration database: the first row, by Ordering,
    /// whose SearchUrl starts the URL has that prefix replaced by its IndexUrl.
    /// </summary>
    public class AlternateMappingManager
    {
        private readonly IConfigurationStorage m_Storage;
        private DataSet m_Mappings;

        public AlternateMappingManager(IConfigurationStorage storage)
        {
            m_Storage = storage;
        }

        /// <summary>The mapping rows (ID, SearchUrl, IndexUrl, Ordering); read once unless reload.</summary>
        public DataSet GetAllMappings(bool useCached)
        {
            if (!useCached || m_Mappings == null)
                m_Mappings = m_Storage.GetAllAlternateMapping();
            return m_Mappings;
        }

        public void UpdateMappings(DataSet mappings)
        {
            m_Storage.UpdateAlternateMapping(mappings);
            m_Mappings = null;
        }

        public string GetIndexUrl(string searchUrl)
        {
            if (string.IsNullOrEmpty(searchUrl))
                return searchUrl;

            var mappings = GetAllMappings(true);
            if (mappings.Tables.Count == 0)
                return searchUrl;

            foreach (var row in mappings.Tables[0].Rows.Cast<DataRow>()
                         .Where(r => r.RowState != DataRowState.Deleted)
                         .OrderBy(r => r["Ordering"] is DBNull ? 0 : Convert.ToInt32(r["Ordering"])))
            {
                var prefix = row["SearchUrl"] as string;
                if (!string.IsNullOrEmpty(prefix) && searchUrl.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return (row["IndexUrl"] as string ?? string.Empty) + searchUrl.Substring(prefix.Length);
            }
            return searchUrl;
        }

        public List<string> GetIndexUrls(List<string> searchUrls)
        {
            return searchUrls.Select(GetIndexUrl).ToList();
        }
    }
}
