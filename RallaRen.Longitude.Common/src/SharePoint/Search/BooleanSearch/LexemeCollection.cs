/*
 * Keeps Lexeme objects in an ordered list, with a typed indexer over CollectionBase storage.
 */
using System.Collections;

namespace RallaRen.SharePoint.Search.BooleanSearch
{
	/// <summary>
	/// A collection collection to group lexemes
	/// </summary>
	public class LexemeCollection : CollectionBase
	{
		public LexemeCollection()
		{
		}
		public void Add(Lexeme lex)
		{
			this.List.Add(lex);
		}
		public void AddRange(ICollection coll)
		{
			// Each element is cast to Lexeme, so a non-Lexeme item throws and leaves the items
			// before it already added.
			foreach(Lexeme k in coll)
			{
				this.List.Add(k);
			}
		}
		public void Remove(Lexeme lex)
		{
			this.List.Remove(lex);
		}
		public Lexeme this[int index]
		{
			get
			{
				return((Lexeme) this.List[index]);
			}
		}
		public void Insert(int index, Lexeme lex)
		{
			// Inserting through InnerList skips CollectionBase's OnInsert and OnValidate hooks,
			// unlike Add and Remove, which go through List.
			this.InnerList.Insert(index, lex);
		}
	}
}
