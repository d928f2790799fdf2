using System.Collections;
using RallaRen.SharePoint.Search.BooleanSearch;

namespace RallaRen.SharePoint.Search.Bases.Strategies{
	/// <summary>
	/// Operands go straight to the argument stack. Only operators wait on precedence.
	/// </summary>
	internal class SearchRestrictionStrategy : StepStrategy {
		public SearchRestrictionStrategy(object lexeme, Stack stackOperations, Stack stackArguments): 
			base(lexeme, stackOperations, stackArguments){
		}

		public override void PerformAlgorithmStep(){
            // Just store the lexeme as an operand on the operand's stack
            m_stackArguments.Push(m_Lexeme);
		}
	}
}
