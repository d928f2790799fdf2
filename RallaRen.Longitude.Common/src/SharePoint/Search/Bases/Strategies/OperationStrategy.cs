using System.Collections;
using RallaRen.SharePoint.Search.BooleanSearch;

namespace RallaRen.SharePoint.Search.Bases.Strategies
{
    /// <summary>
    /// Implementation of Strategy pattern. Performs one step of syntactic analysis algorithm
    /// </summary>
    internal class OperationStrategy : StepStrategy
    {
        public OperationStrategy(object lexeme, Stack stackOperations, Stack stackArguments)
            : base(lexeme, stackOperations, stackArguments)
        {
        }

        /// <summary>
        /// Only pending operators of strictly higher priority apply before the push. Equal ones
        /// wait, so A OR B OR C groups as OR(A, OR(B, C)).
        /// </summary>
        public override void PerformAlgorithmStep()
        {
            ITreeNode node = (ITreeNode)m_Lexeme;

            // Plant operations of higher priority - as the parser is going deep,
            // stacking the trees in order to refer the upper levels later.
            CollapseLexemes(node.Priority);

            // push the operator token onto the execution stack
            m_stackOperations.Push(node);
        }
        /// <summary>
        /// Stops at the first bracket or at an operator whose priority is not above the limit.
        /// </summary>
        protected void CollapseLexemes(int priority)
        {
            while (m_stackOperations.Count > 0 && m_stackOperations.Peek() is ITreeNode && ((ITreeNode)m_stackOperations.Peek()).IsOperation)
            {
                ITreeNode opLex = (ITreeNode)m_stackOperations.Pop();
                if (opLex.Priority > priority)
                {
                    // Takes ArgsCount operands. Inserting at 0 restores left-to-right order. Too
                    // few operands makes Pop throw.
                    for (int i = 0; i < opLex.ArgsCount; ++i)
                    {
                        //Notice: opLex.InsertArgument inserts on zero position, it's left argument for new node
                        opLex.InsertArgument(0, (ITreeNode)m_stackArguments.Pop());
                    }
                    // The finished operator becomes an operand for outer operators.
                    m_stackArguments.Push(opLex);   // Stores operator on the operand's stack
                }
                else
                {
                    //Priority less than present, putting back
                    m_stackOperations.Push(opLex);
                    return;
                }
            }
        }
    }
}
