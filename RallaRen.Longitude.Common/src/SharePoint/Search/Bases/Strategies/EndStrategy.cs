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
		/// An unclosed ( stays on the operation stack and is not reported by this step.
		/// </summary>
		public override void PerformAlgorithmStep(){
			// Calculate all operations saved on the stack( AND, OR ...)
			CollapseLexemes(-1); 
		}
	}
}
