/*
 * Holds one filter verdict; its defaults mean process the document, delete nothing, with an empty
 * message, so a filter sets only what it changes.
 */
using System.Text;

namespace RallaRen.FastProxyService.FileFilters
{
    public class FileFilterResult
    {
        public FileFilterResult()
        {
            ProcessDocument = true;
            Message = new StringBuilder();
            DeletePreviewAction = DeletePreviewAction.NoDelete;
        }

        public bool ProcessDocument { get; set; }
        public DeletePreviewAction DeletePreviewAction { get; set; }
        public StringBuilder Message { get; set; }
    }
}
