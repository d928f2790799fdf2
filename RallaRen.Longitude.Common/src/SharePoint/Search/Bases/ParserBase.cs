using System;
using System.Collections;
using RallaRen.SharePoint.Search.Bases.Strategies;
using RallaRen.SharePoint.Search.BooleanSearch;

namespace RallaRen.SharePoint.Search.Bases{
	/// <summary>
	/// Operator-precedence parser base. Subclasses hand over lexemes one at a time, and two stacks
	/// assemble the tree.
	/// </summary>
	public abstract class ParserBase{

		private Stack m_stackOperations = new Stack();
		private Stack m_stackArguments = new Stack();

		private string m_WhereClause;

		/// <summary>
		/// Returning null ends the input. With no lexemes at all, the final Pop fails and is
		/// reported as ParserException.
		/// </summary>
		protected abstract object CreateFirstTreeNode();
		protected abstract object CreateNextTreeNode();

		protected ParserBase(string whereClause){
			m_WhereClause = whereClause;
		}

		/// <summary>
		/// Member performs syntactic analysis of given command string
		/// </summary>
		protected ITreeNode BuildSyntacticTree(){
			try{
				// The factory passes this instance's two stacks to every strategy it creates.
				StepFactory factory = new StepFactory(m_stackOperations, m_stackArguments);

				for(object node = CreateFirstTreeNode(); node != null; node = CreateNextTreeNode()){
					StepStrategy strategy = factory.CreateStrategy(node);
					strategy.PerformAlgorithmStep();
				}
				// Finaly, execute ending step
				factory.CreateEndStrategy().PerformAlgorithmStep();
	
				// Result stored in a stack. Extract and return it
				return (ITreeNode)m_stackArguments.Pop();
			}catch (Exception ex){
				// Every failure, including empty input or unbalanced brackets, surfaces as
				// ParserException with the cause as inner exception.
				throw new ParserException("Invalid query", ex);
			}
		}

		/// <summary>
		/// Performed after parsing server query string - collapses all unnecessaray lexemes in result tree.
		/// Example: "<Lex>1</Lex><And><Lex>A</Lex></And><Lex>B</Lex>" 
		/// becames "<Lex>1</Lex><Lex>A</Lex><Lex>B</Lex>"
		/// </summary>
		/// <param name="root">Tree with lexemes</param>
		protected static void CollapseTree(ITreeNode root){
			// Iterates a copy because the loop removes and adds arguments of root.
			ArrayList args = new ArrayList(root.Arguments);
			foreach(ITreeNode node in args){
				// Collapses bottom-up, children before parent.
				CollapseTree(node);
				if (node.IsOperation && root.IsOperation){
					// Flattens only nesting of the same operation. Grandsons are appended at the
					// end, e.g. AND(AND(A, B), C) becomes AND(C, A, B).
					if (node.Operation == root.Operation){
						root.RemoveArgument(node);
						foreach(ITreeNode grandson in node.Arguments){
							root.AddArgument(grandson.Clone());
						}
					}
				}
			}
		}
	}
}
