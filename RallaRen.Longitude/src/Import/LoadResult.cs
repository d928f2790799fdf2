/*
 * Holds the outcome of loading files: the documents that matched and the names that were not
 * found. The constructor replaces null arguments with an empty list and an empty array, so neither
 * property ever returns null.
 */
using System.Collections.Generic;

namespace RallaRen.Longitude.Import
{
    public class LoadResult
    {
        private List<IFileDocument> m_MatchingFiles;
        private string[] m_FilesNotFound;

        public LoadResult(List<IFileDocument> matchingFiles, string[] filesNotFound)
        {
            if (matchingFiles == null)
            {
                this.m_MatchingFiles = new List<IFileDocument>();
            }
            else
            {
                this.m_MatchingFiles = matchingFiles;
            }

            if (filesNotFound == null)
            {
                this.m_FilesNotFound = new string[0];
            }
            else
            {
                this.m_FilesNotFound = filesNotFound;
            }
        }

        public string[] FilesNotFound
        {
            get { return this.m_FilesNotFound; }
        }

        public List<IFileDocument> MatchingFiles
        {
            get { return this.m_MatchingFiles; }
        }

        /// <summary>
        /// Builds a new instance on each get, so changes to one empty result's list do not affect
        /// another.
        /// </summary>
        public static LoadResult Empty
        {
            get
            {
                return new LoadResult(null, null);
            }
        }
    }
}
