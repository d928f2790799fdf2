/*
 * Turns a popularity formula string into an expression string in which each column reference is
 * wrapped in a float conversion, with two output syntaxes. Each Process method runs the text
 * through PopularityLexer and PopularityParser, walks the resulting nodes, checks every identifier
 * node against m_ColumnNames and copies all other node text through unchanged. Results are cached
 * per instance under a lock, so each output form is built at most once.
 */
namespace RallaRen.Longitude.PopularityRating
{
	using System;
	using System.Collections.Specialized;
	using System.Text;
	using antlr.collections;
	using System.IO;

	public class PopularityFormula
	{
		/// <summary>
		/// Only the one-argument constructor sets this; after the parameterless constructor it
		/// stays null, and the Process methods would then fail when the StringReader is created.
		/// </summary>
		string m_Formula;
		string m_ProcessedFormula;
		string m_ProcessedTSqlFormula;
		/// <summary>
		/// The only identifiers a formula may reference; the constructor fills it with exactly two
		/// names.
		/// </summary>
		StringCollection m_ColumnNames = new StringCollection();


		public PopularityFormula()
		{
			m_ColumnNames.Add("PreviewCount");
			m_ColumnNames.Add("DownloadCount");
		}


		public PopularityFormula(string formula):this()
		{
			m_Formula = formula;
		}


		public string ProcessForFloatingPoint()
		{
			lock(this)
			{
				// Null means not yet computed; holding the lock makes concurrent first calls build
				// the string once.
				if (m_ProcessedFormula == null)
				{
					AST tree = null;

					using(StringReader reader = new StringReader(m_Formula))
					{
						PopularityLexer lexer = new PopularityLexer(reader);
						PopularityParser parser = new PopularityParser(lexer);
						parser.expr();
						tree = parser.getAST();
					}

					if (tree == null)
					{
						throw new Exception("Invalid formula.");
					}

					StringBuilder result = new StringBuilder();

					// Walks the root node and its siblings until an EOF-typed node; whitespace
					// never shows up because the lexer skips it, so nodes PreviewCount, /, 2 give
					// "convert(PreviewCount, 'float')/2".
					for (; tree.Type != PopularityLexer.EOF; tree = tree.getNextSibling())
					{
						if (tree.Type == PopularityLexer.NonQuotedIdentifier)
						{
							if (!m_ColumnNames.Contains(tree.getText()))
							{
								throw new Exception(string.Format("Invalid column name: {0}", tree.getText()));
							}

							result.AppendFormat("convert({0}, 'float')", tree.getText());
						}
						else
						{
							result.Append(tree.getText());
						}
					}

					m_ProcessedFormula = result.ToString();
				}
			}

			return m_ProcessedFormula;
		}


		public string ProcessForFloatingPointOnSQL()
		{
			lock(this)
			{
				if (m_ProcessedTSqlFormula == null)
				{
					AST tree = null;

					using(StringReader reader = new StringReader(m_Formula))
					{
						PopularityLexer lexer = new PopularityLexer(reader);
						PopularityParser parser = new PopularityParser(lexer);
						parser.expr();
						tree = parser.getAST();
					}

					if (tree == null)
					{
						throw new Exception("Invalid formula.");
					}

					StringBuilder result = new StringBuilder();

					for (; tree.Type != PopularityLexer.EOF; tree = tree.getNextSibling())
					{
						if (tree.Type == PopularityLexer.NonQuotedIdentifier)
						{
							if (!m_ColumnNames.Contains(tree.getText()))
							{
								throw new Exception(string.Format("Invalid column name: {0}", tree.getText()));
							}

							// Same walk as ProcessForFloatingPoint but with the type first, as in
							// T-SQL CONVERT, so PreviewCount becomes "convert(float,
							// PreviewCount)".
							result.AppendFormat("convert(float, {0})", tree.getText());
						}
						else
						{
							result.Append(tree.getText());
						}
					}

					m_ProcessedTSqlFormula = result.ToString();
				}
			}

			return m_ProcessedTSqlFormula;
		}


		public string OriginalFormula
		{
			get { return m_Formula; }
		}

	}
}
