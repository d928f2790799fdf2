namespace RallaRen.SharePoint.Search.BooleanSearch{
	/// <summary>
	/// Kind of a lexeme: a keyword, or a boolean operator with its query word, operand count and
	/// priority. Each kind is one shared instance, so ParserBase.CollapseTree can compare the
	/// operations by reference.
	/// </summary>
	public sealed class LexemeType{
		public static readonly LexemeType Keyword = new LexemeType(string.Empty, 0, 0);
		public static readonly LexemeType Or = new LexemeType("OR", 2, 1);
		public static readonly LexemeType And = new LexemeType("AND", 2, 2);
		public static readonly LexemeType Near = new LexemeType("NEAR", 2, 3);
		public static readonly LexemeType Not = new LexemeType("NOT", 1, 4);

		private string m_Key;
		private int m_ArgsCount;
		private int m_Priority;

		private LexemeType(string key, int argsCount, int priority){
			m_Key = key;
			m_ArgsCount = argsCount;
			m_Priority = priority;
		}

		/// <summary>
		/// The operator word as written in a query.
		/// </summary>
		public string Key{
			get{
				return m_Key;
			}
		}

		public int ArgsCount{
			get{
				return m_ArgsCount;
			}
		}

		public int Priority{
			get{
				return m_Priority;
			}
		}
	}
}
