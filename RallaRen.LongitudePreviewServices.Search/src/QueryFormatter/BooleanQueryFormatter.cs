/*
 * Turns a KeywordExpression into a query string. A boolean expression's Lexeme tree is rendered
 * recursively; otherwise the plain keyword list is joined with AND. Each leaf value passes through
 * the virtual EncodeValue hook, which returns the text unchanged here, so a subclass can add
 * quoting or stemming. Within each operator node, negated children are moved after the others
 * before rendering.
 */
using System.Collections.Generic;
using RallaRen.SharePoint.Search.BooleanSearch;

namespace RallaRen.LongitudePreviewServices.Search.QueryFormatter
{
    public class BooleanQueryFormatter : SQLQueryFormatter
    {
        private readonly KeywordExpression m_Expression;

        public BooleanQueryFormatter(KeywordExpression expression, bool useSQLStemming)
            : base(useSQLStemming)
        {
            m_Expression = expression;
        }

        #region Overrides of SQLQueryFormatter

        public override string Format()
        {
            if(m_Expression.IsQueryBoolean)
            {
                return Format(m_Expression.GetBooleanExpressionTree());
            }

            return Format(m_Expression.Keywords);
        }

        #endregion

        #region Private Methods

        private string Format(IEnumerable<string> keywords)
        {
            var formattedKeywords = string.Empty;

            foreach (var keyword in keywords)
            {
                // A still-empty result is taken to mean nothing has been written yet, so the
                // separator appears only between keywords: a, b, c gives "a AND b AND c", and an
                // empty sequence gives an empty string.
                if (formattedKeywords != string.Empty)
                {
                    formattedKeywords += " AND ";
                }

                formattedKeywords += EncodeValue(keyword);
            }

            return formattedKeywords;
        }

        private string Format(Lexeme expression)
        {
            string returnValue;
            // A node with no arguments is a leaf whose Value is the term itself.
            if (expression.Arguments.Count == 0)
            {
                returnValue = EncodeValue(expression.Value);
            }
            else
            {
                var args = GetArrangedChildren(expression);
                var formattedExpressions = new List<string>();

                foreach (var arg in args)
                {
                    formattedExpressions.Add(Format(arg));
                }

                // Children are joined using the node's own Value as the separator, except that a
                // Not node joins its children with the Or key. For example, an operator node whose
                // Value is AND over leaves x and y gives "x AND y" here.
                returnValue = string.Join(string.Format(" {0} ", expression.Type == LexemeType.Not ? LexemeType.Or.Key : expression.Value),
                                          formattedExpressions.ToArray());
                // More than one child is wrapped in parentheses so the group keeps its grouping
                // when it is nested inside a parent operator, turning the example above into "(x
                // AND y)".
                if (formattedExpressions.Count > 1)
                {
                    return string.Format("({0})", returnValue);
                }
                // A single child under a Not node is prefixed with that node's Value, so a Not
                // node whose Value is NOT over leaf x gives "NOT x". A single child under any
                // other node is returned bare.
                if (expression.Type == LexemeType.Not)
                {
                    return string.Format("{0} {1}", expression.Value, returnValue);
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Splits the direct arguments into non-Not and Not children, keeps the relative order
        /// within each group, and returns the non-Not ones first. For example, [NOT a, b, NOT c]
        /// becomes [b, NOT a, NOT c].
        /// </summary>
        private static List<Lexeme> GetArrangedChildren(Lexeme expression)
        {
            var nottedExpressions = new List<Lexeme>();
            var normalExpressions = new List<Lexeme>();

            foreach (Lexeme x in expression.Arguments)
            {
                if (x.Type == LexemeType.Not)
                {
                    nottedExpressions.Add(x);
                }
                else
                {
                    normalExpressions.Add(x);
                }
            }
            normalExpressions.AddRange(nottedExpressions);

            return normalExpressions;
        }

        /// <summary>
        /// Overriding this changes every leaf and plain keyword emitted by both Format overloads.
        /// </summary>
        protected virtual string EncodeValue(string value)
        {
            return value;
        }

        #endregion
    }
}
