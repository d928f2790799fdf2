/*
 * Runs a chain of filters on one item in registration order and merges their results. Messages are
 * concatenated, preview actions are ORed together, and the item goes on only while every filter
 * accepts it. The first rejection ends the chain, and an exception from any filter also rejects
 * the item, with the exception message.
 */
using System;
using System.Collections.Generic;

namespace RallaRen.CewsFileFilter.FileFilters
{
    public class FileFilterFactory : IFileFilter
    {
        private readonly List<IFileFilter> m_FileFilters = new List<IFileFilter>();

        public FileFilterFactory(IFileFilter[] filters)
        {
            // Copies the array, so later changes to the caller's array leave the chain alone; a
            // null array throws.
            m_FileFilters = new List<IFileFilter>(filters.Clone() as IFileFilter[]);
        }

        public void RegisterFilter(IFileFilter filter)
        {
            m_FileFilters.Add(filter);
        }

        public FileFilterResult ApplyFilter(FileItem fileItem)
        {
            FileFilterResult finalResult = new FileFilterResult();
            try
            {
                foreach (IFileFilter filter in m_FileFilters)
                {
                    FileFilterResult result = filter.ApplyFilter(fileItem);
                    if (!string.IsNullOrEmpty(result.Message.ToString()))
                    {
                        finalResult.Message.Append(result.Message.ToString());
                    }
                    // The merged result starts at NoDelete, so that flag always stays set. For
                    // example, a single filter returning DeleteOnlyPreview gives
                    // NoDelete|DeleteOnlyPreview, which is 3.
                    finalResult.DeletePreviewAction = finalResult.DeletePreviewAction | result.DeletePreviewAction;
                    finalResult.ProcessDocument = finalResult.ProcessDocument && result.ProcessDocument;
                    //Break if the first fails
                    if (!finalResult.ProcessDocument)
                    {
                        return finalResult;
                    }
                }
            }
            catch (Exception ex)
            {
                finalResult.ProcessDocument = false;
                finalResult.Message.AppendLine(ex.Message);
            }
            return finalResult;
        }
    }
}
