using System;
using System.Text.RegularExpressions;

namespace RallaRen.Library.Entities
{
    /// <summary>
    /// An import rule: documents whose URL matches Expression get Action, stored in the preview
    /// database PreviewDatabaseId. Rules are tried in Order.
    /// </summary>
    public class Rule : BaseEntity
    {
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public int Order { get; set; }
        public string Description { get; set; }
        public string Expression { get; set; }
        public ComparisonType ComparisonType { get; set; }
        public ActionType Action { get; set; }
        public int? PreviewDatabaseId { get; set; }
        public int? MaxFileSizeKb { get; set; }
        public DateTime? FileAge { get; set; }
        public DateTime? MinModifiedDate { get; set; }
        public string MimeType { get; set; }

        /// <summary>
        /// Checks the expression for its comparison type; message tells why a rule is refused.
        /// </summary>
        public bool Validate(out string message)
        {
            message = string.Empty;
            if (string.IsNullOrEmpty(Expression))
            {
                message = "Expression must not be empty.";
                return false;
            }

            if (ComparisonType == ComparisonType.RegularExpression)
            {
                try
                {
                    new Regex(Expression);
                }
                catch (ArgumentException ex)
                {
                    message = string.Format("'{0}' is not a valid regular expression: {1}", Expression, ex.Message);
                    return false;
                }
            }
            else if (!(EndsWithStar(Expression) && OnlyOneStar(Expression) && MatchesStartsWithTemplate(Expression)))
            {
                message = string.Format("'{0}' must be an absolute URL ending with a single '*'.", Expression);
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when the expression matches the URL; a StartsWith expression is compared without its
        /// trailing '*' and without regard to case.
        /// </summary>
        public bool IsMatch(string url)
        {
            if (ComparisonType == ComparisonType.RegularExpression)
            {
                return Regex.IsMatch(url, Expression, RegexOptions.IgnoreCase);
            }

            return url.StartsWith(Expression.TrimEnd('*'), StringComparison.OrdinalIgnoreCase);
        }

        public static bool EndsWithStar(string expression)
        {
            return expression.EndsWith("*", StringComparison.Ordinal);
        }

        public static bool OnlyOneStar(string expression)
        {
            return expression.IndexOf('*') == expression.LastIndexOf('*');
        }

        /// <summary>
        /// The part before the '*' must be an absolute URL, such as
        /// http://server/site/*.
        /// </summary>
        public static bool MatchesStartsWithTemplate(string expression)
        {
            Uri uri;
            return Uri.TryCreate(expression.TrimEnd('*'), UriKind.Absolute, out uri);
        }
    }
}
