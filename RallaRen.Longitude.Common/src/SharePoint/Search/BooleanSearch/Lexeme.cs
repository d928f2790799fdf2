using System.Collections;
using RallaRen.SharePoint.Search.Bases;

namespace RallaRen.SharePoint.Search.BooleanSearch{
	/// <summary>
	/// Node of a parsed keyword query: a keyword (word or quoted phrase), or an operator whose
	/// arguments are its operands.
	/// </summary>
	public class Lexeme : ITreeNode{
		private LexemeType m_Type;
		private string m_Value;
		private LexemeCollection m_Arguments = new LexemeCollection();

		/// <summary>
		/// An operator's value is its query word, a keyword's value its text.
		/// </summary>
		public Lexeme(LexemeType type, string value){
			m_Type = type;
			m_Value = value;
		}

		public LexemeType Type{
			get{
				return m_Type;
			}
		}

		public string Value{
			get{
				return m_Value;
			}
		}

		public ICollection Arguments{
			get{
				return m_Arguments;
			}
		}

		public void AddArgument(ITreeNode arg){
			m_Arguments.Add((Lexeme)arg);
		}

		public void RemoveArgument(ITreeNode arg){
			m_Arguments.Remove((Lexeme)arg);
		}

		public void InsertArgument(int index, ITreeNode arg){
			m_Arguments.Insert(index, (Lexeme)arg);
		}

		public ITreeNode Clone(){
			Lexeme copy = new Lexeme(m_Type, m_Value);
			foreach(Lexeme arg in m_Arguments){
				copy.AddArgument(arg.Clone());
			}
			return copy;
		}

		public bool IsOperation{
			get{
				return m_Type.ArgsCount > 0;
			}
		}

		public object Operation{
			get{
				return m_Type;
			}
		}

		public int ArgsCount{
			get{
				return m_Type.ArgsCount;
			}
		}

		public int Priority{
			get{
				return m_Type.Priority;
			}
		}
	}
}
