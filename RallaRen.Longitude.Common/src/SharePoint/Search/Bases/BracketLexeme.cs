/*
 * Marks one bracket, opening or closing, in a lexeme stream; its Type is fixed at construction.
 */
using System;

namespace RallaRen.SharePoint.Search.Bases{
	public class BracketLexeme{
		private BracketType m_Type;
		public BracketLexeme(BracketType type){
			m_Type = type;
		}

		public BracketType Type{
			get{
				return m_Type;
			}
		}

		public enum BracketType{
			Open,
			Close
		}
	}
}
