/*
 * Plain data holders for term highlighting. A WordEntry groups a term, its tags, start and end
 * occurrence pairs, and text-block spans, each span given as a text id, a start index and a
 * length. The constructor leaves BBoxInfo null until it is assigned.
 */
using System.Collections.Generic;

namespace RallaRen.DocumentConversion.Output.Highlighting
{
	public struct TermTextBlockInfo
	{
		public int TextId;
		public int StartIndex;
		public int Length;

		public TermTextBlockInfo(int textId, int startIndex, int length)
		{
			this.TextId = textId;
			this.StartIndex = startIndex;
			this.Length = length;
		}
	}

	public class WordEntry
	{
		public string[] Tags;
		public string TermName;
		public List<WordOccurrence> OccurrenceInfo;
		public List<TermTextBlockInfo> BBoxInfo;

		public WordEntry (string term, List<WordOccurrence> occurrences, string[] tags)
		{
			this.Tags = tags;
			this.TermName = term;
			this.OccurrenceInfo = occurrences;
		}
	}

	public class WordOccurrence
	{
		public int StartIndex;
		public int EndIndex;

		public WordOccurrence(int startIndex, int endIndex)
		{
			this.StartIndex = startIndex;
			this.EndIndex = endIndex;
		}
	}
}
