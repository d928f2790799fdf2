/*
 * Runs the registered filters in registration order and merges their results into one: messages
 * are concatenated, delete actions are combined as bit flags, and the document is processed only
 * if every filter agrees. The first rejection stops the loop. An exception from any filter is
 * logged and turns the result into a rejection carrying the exception message.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace RallaRen.FastProxyService.FileFilters
{
    public class FileFilterFactory
    {
        readonly List<IFileFilter> m_FileFilters = new List<IFileFilter>();
        private readonly ILog m_Logger = LogManager.GetLogger(typeof(FileFilterFactory));

        public void RegisterFilter(IFileFilter filter)
        {
            m_FileFilters.Add(filter);
        }

        public FileFilterResult ApplyFilters(FileItem fileItem)
        {
            // With no registered filters this default result is returned: process, delete nothing,
            // empty message.
            var result = new FileFilterResult();
            
            try
            {
                foreach (var filter in m_FileFilters)
                {
                    //Apply each filter
                    var filterResult = filter.ApplyFilter(fileItem);
                    
                    //Append all messages
                    if(!string.IsNullOrEmpty(filterResult.Message.ToString()))
                        result.Message.Append(filterResult.Message);
                    // Bitwise OR keeps every deletion requested so far, e.g. DeleteOnlyPreview
                    // from one filter plus DeleteAll from a later one yields both flags.
                    result.DeletePreviewAction = result.DeletePreviewAction | filterResult.DeletePreviewAction;
                    result.ProcessDocument = result.ProcessDocument && filterResult.ProcessDocument;

                    // Later filters never run once a document is rejected, so their messages and
                    // delete actions are absent from the result.
                    if (!result.ProcessDocument)
                        return result;
                }
            }
            catch (Exception exc)
            {
                m_Logger.Warn("Error during applying filters", exc);
                result.ProcessDocument = false;
                result.Message.AppendLine(exc.Message);
            }
          
            return result;
        }
    }
}
