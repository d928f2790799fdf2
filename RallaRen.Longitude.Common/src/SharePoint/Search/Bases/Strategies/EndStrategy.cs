using System;
using System.Collections;

namespace RallaRen.SharePoint.Search.Bases.Strategies{
	/// <summary>
	/// Implementation of Strategy pattern. Performs one step of syntactic analysis algorithm. 
	/// Step is special since it must be performed after the last lexeme is gone.
	/// </summary>
	internal class EndStrategy : OperationStrategy{
		/// <summary>
		/// There is no lexeme, so m_Lexeme stays null.
		/// </summary>
		public EndStrategy(Stack stackOperations, Stack stackArguments): 
			base(null, stackOperations, stackArguments){
		}

		/// <summary>
		/// An unclosed ( stops the collapse and stays on the operation stack; it is reported as
		/// invalid brackets.
		/// </summary>
		public override void PerformAlgorithmStep(){
			// Calculate all operations saved on the stack( AND, OR ...)
			CollapseLexemes(-1); 
			if (m_stackOperations.Count > 0){
				throw new Exception("Invalid brackets!");
			}
		}
	}
}
