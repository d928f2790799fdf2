/*
 * Finds the viewer support for a user-agent string by walking an ordered list of browser rules and
 * each rule's regular expressions. Rules and expressions are tried in list order. The first
 * expression that matches wins, provided its optional version bounds accept a captured "version"
 * group. If nothing matches, the result is None. The rule list is handed in once through the
 * constructor, and this class only reads it.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using RallaRen.DocumentPreview.WebControls;

namespace RallaRen.Longitude.BrowserFilter
{
    public class BrowserChecker
    {
        private readonly List<BrowserRule> m_Rules;

        public BrowserChecker(List<BrowserRule> rules)
        {
            m_Rules = rules;
        }
        public SupportedViewer BrowserSupportForUserAgent(string useragent)
        {
            foreach (var rule in m_Rules)
            {
                // A null or empty user agent never enters the expression loop, so the method falls
                // through to None.
                if (!string.IsNullOrEmpty(useragent))
                {
                    foreach (var expression in rule.Expressions)
                    {
                        if (!string.IsNullOrEmpty(expression.RegExp))
                        {
                            // Each expression is compiled on every call and matched without regard
                            // to case.
                            var regex = new Regex(expression.RegExp, RegexOptions.IgnoreCase);
                            
                            if (regex.IsMatch(useragent))
                            {
                                var matches = regex.Matches(useragent);

                                // Zero in both bounds means unbounded, so the first match decides
                                // the result at once; otherwise every match is checked in turn.
                                if (expression.MinVersion > 0 || expression.MaxVersion > 0)
                                {
                                    foreach (var match in matches)
                                    {
                                        // An unsuccessful or undefined "version" group gives an
                                        // empty value, and that match is skipped.
                                        var versionValue = ((Match) match).Groups["version"].Value;

                                        if (!string.IsNullOrEmpty(versionValue))
                                        {
                                            var isRuleApplicable = true;

                                            int browserVersion;

                                            // Non-integer captures such as "10.0" fail to parse
                                            // and skip to the next match. For example, with bounds
                                            // 9 to 11, a capture of "10" returns Support, while
                                            // "12" moves on.
                                            if (!int.TryParse(versionValue, out browserVersion))
                                            {
                                                continue;
                                            }

                                            if (expression.MinVersion > 0 && browserVersion < expression.MinVersion)
                                            {
                                                isRuleApplicable = false;
                                            }

                                            if (expression.MaxVersion > 0 && browserVersion > expression.MaxVersion)
                                            {
                                                isRuleApplicable = false;
                                            }

                                            if (isRuleApplicable)
                                            {
                                                return expression.Support;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    return expression.Support;
                                }
                            }
                        }
                    }   
                }
            }
            // Reached when no expression in any rule accepts the agent.
            return SupportedViewer.None;
        }
    }
}
