/*
 * Pairs a start and end index with the tags applied to that span.
 */
using System.Collections.Generic;

namespace RallaRen.Thumbnails.WPFRenderer
{
    public class TagInfo
    {
        public int StartIndex;
        public int EndIndex;
        public List<string> Tags;

        public TagInfo(int startIndex, int endIndex, string[] tags)
        {
            StartIndex = startIndex;
            EndIndex = endIndex;
            // Copies the array, so the caller's later edits don't reach Tags.
            Tags = new List<string>(tags);
        }
    }
}
