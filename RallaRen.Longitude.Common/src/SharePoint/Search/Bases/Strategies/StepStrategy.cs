using System.Collections;

namespace RallaRen.SharePoint.Search.Bases.Strategies{
	/// <summary>
	/// Strategy for logical parser
	/// </summary>
	internal abstract class StepStrategy{

		protected Stack m_stackOperations;
		protected Stack m_stackArguments;
		/// <summary>
		/// Processing lexeme - in derived classes it won't be null
		/// </summary>
		protected object m_Lexeme;
		/// <summary>
		/// Performs operation when a new lexeme arrives or when there are no more lexemes left
		/// </summary>
		public abstract void PerformAlgorithmStep();

		/// <summary>
		/// All strategies of one parse share the same two stacks by reference.
		/// </summary>
		public StepStrategy(object lexeme, Stack stackOperations, Stack stackArguments){
			m_Lexeme = lexeme;
			m_stackOperations = stackOperations;
			m_stackArguments = stackArguments;
		}
	}
}
