/*
 * Chooses the step strategy for each lexeme and hands every strategy the same two stacks, so all
 * steps of one parse share their state. A BracketLexeme gets bracket handling, an operation tree
 * node gets operator handling, and any other tree node is pushed as an operand.
 */
using System;
using System.Collections;
using RallaRen.SharePoint.Search.Bases.Strategies;
using RallaRen.SharePoint.Search.BooleanSearch;

namespace RallaRen.SharePoint.Search.Bases{
	/// <summary>
	/// Creates concrete strategies
	/// </summary>
	internal sealed class StepFactory{
		private Stack m_stackOpers;		// operations stack
		private Stack m_stackArgs;		// arguments stack

		public StepFactory(Stack opers, Stack args){
			m_stackOpers = opers;
			m_stackArgs = args;
		}
		public StepStrategy CreateStrategy(object lexeme){
			Type lexemeType = lexeme.GetType();
			// This is an exact type test, so a subclass of BracketLexeme is not matched here.
			if (lexemeType.Equals(typeof(BracketLexeme))){
				return new BracketStrategy(lexeme, m_stackOpers, m_stackArgs);
			} else if (lexeme is ITreeNode){
				ITreeNode node = (ITreeNode)lexeme;
				if (node.IsOperation){
					return new OperationStrategy(lexeme, m_stackOpers, m_stackArgs);
				} else {
					return new SearchRestrictionStrategy(lexeme, m_stackOpers, m_stackArgs);
				}
			}
			// Any lexeme type other than those above is rejected; a null lexeme already throws at
			// GetType.
			throw new NotSupportedException("Invalid type of lexeme");
		}

		public StepStrategy CreateEndStrategy(){
			return new EndStrategy(m_stackOpers, m_stackArgs);
		}
	}
}
