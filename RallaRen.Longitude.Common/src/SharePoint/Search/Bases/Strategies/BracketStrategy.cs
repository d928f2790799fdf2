using System;
using System.Collections;
using RallaRen.SharePoint.Search.BooleanSearch;

namespace RallaRen.SharePoint.Search.Bases.Strategies{
	/// <summary>
	/// Implementation of Strategy pattern. Performs one step of syntactic analysis algorithm
	/// </summary>
	internal class BracketStrategy : OperationStrategy{
		public BracketStrategy(object lexeme, Stack stackOperations, Stack stackArguments): 
			base(lexeme, stackOperations, stackArguments){
		}

		/// <summary>
		/// An open bracket fences off the operation stack. A close bracket applies pending
		/// operators down to that fence, then removes it.
		/// </summary>
		public override void PerformAlgorithmStep(){
			BracketLexeme br = (BracketLexeme)m_Lexeme;	// extracts bracket
			if (br.Type == BracketLexeme.BracketType.Open){
				// Opening bracket - pushes bracket to the stack
				m_stackOperations.Push(br);
			} else {
				// -1 lets every operator of priority 0 or more apply. The loop stops at the
				// bracket anyway, since a bracket is not an ITreeNode.
				CollapseLexemes(-1);
				 // Closing bracket - calculates all operations untill the first opening bracket
				object last = m_stackOperations.Pop();
				// A ) with no matching ( fails either here or in Pop on an empty stack.
				if (!last.GetType().Equals(typeof(BracketLexeme))){
					throw new Exception("Invalid brackets!");
				}
			}
			return;
		}
	}
}
