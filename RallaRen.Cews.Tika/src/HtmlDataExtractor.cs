/*
 * Collects metadata from an HTML string into a dictionary of value lists keyed by "Html" plus a
 * title-cased name. ExtractMetadata can take the title with a regex on the raw text. It then
 * parses the HTML once with HtmlAgilityPack and hands that same document to the meta-tag and link
 * collectors, merging their results. A meta name and a link rel that map to the same key (e.g.
 * "author" from both becomes "HtmlAuthor") share one list, with the link values appended after the
 * meta values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace RallaRen.Cews.Tika
{
    public class HtmlDataExtractor
    {
        string _html = "";
        public HtmlDataExtractor(string html)
        {
            _html = html;
        }

        public Dictionary<string, List<string>> ExtractMetadata(bool extractTitle, List<string> metaDataKeys, List<string> linkKeys)
        {
            var entries = new Dictionary<string, List<string>>();
            // The TextInfo comes from the current culture with user overrides ignored; ToTitleCase
            // turns a lower-cased name such as "description" into "Description", giving
            // "HtmlDescription".
            var textInfo = new CultureInfo(CultureInfo.CurrentCulture.Name, false).TextInfo;

            if (extractTitle)
            {
                var title = this.ExtractTitle();
                if (!string.IsNullOrEmpty(title))
                {
                    // A meta tag named "title" also maps to "HtmlTitle", so its content is
                    // appended to this list rather than replacing it.
                    entries.Add("HtmlTitle", new List<string>());
                    entries["HtmlTitle"].Add(title);
                }
            }

            var htmlDocument = new HtmlDocument();
            htmlDocument.LoadHtml(_html);

            if (metaDataKeys != null && metaDataKeys.Count > 0)
            {
                foreach (var obj in ExtractMetadataTags(htmlDocument, metaDataKeys))
                {
                    var key = "Html" + textInfo.ToTitleCase(obj.Key);
                    // Values from a key that already exists are appended without checking for
                    // duplicates.
                    if (!entries.ContainsKey(key))
                        entries.Add(key, obj.Value);
                    else
                    {
                        foreach (var val in obj.Value)
                            entries[key].Add(val);
                    }
                }
            }

            if (linkKeys != null && linkKeys.Count > 0)
            {
                foreach (var obj in ExtractLinks(htmlDocument, linkKeys))
                {
                    var key = "Html" + textInfo.ToTitleCase(obj.Key);
                    if (!entries.ContainsKey(key))
                        entries.Add(key, obj.Value);
                    else
                    {
                        foreach(var val in obj.Value)
                            entries[key].Add(val);
                    }
                }
            }

            return entries;
        }

        private string ExtractTitle()
        {
            // Takes only the first title element, case-insensitively, skipping leading whitespace
            // but keeping trailing whitespace; when nothing matches, the group value is an empty
            // string, so no HtmlTitle entry is added.
            return Regex.Match(_html, "\\<title\\b[^>]*\\>\\s*(?<Title>[\\s\\S]*?)\\</title\\>", RegexOptions.IgnoreCase).Groups["Title"].Value;
        }
        
        private Dictionary<string, List<string>> ExtractMetadataTags(HtmlDocument htmlDocument, List<string> metaDataKeys)
        {
            var entries = new Dictionary<string, List<string>>();

            var metaTags = htmlDocument.DocumentNode.SelectNodes("//meta");
            if (metaTags != null)
            {
                foreach (var metaTag in metaTags)
                {
                    if (metaTag.Attributes["name"] != null && metaTag.Attributes["content"] != null)
                    {

                        // Names are matched against metaDataKeys with case-sensitive list
                        // equality, but stored lower-cased; "*" accepts every name, and tags with
                        // empty content are skipped.
                        if ((metaDataKeys.Contains(metaTag.Attributes["name"].Value) || metaDataKeys.Contains("*")) && !string.IsNullOrEmpty(metaTag.Attributes["content"].Value))
                        {
                            var name = metaTag.Attributes["name"].Value.ToLower();
                            var value = metaTag.Attributes["content"].Value;
                            if (!entries.ContainsKey(name))
                                entries.Add(name, new List<string>());

                            // Keywords content is split on commas, trimmed and deduplicated
                            // ignoring case, keeping the first spelling: "a, B, b" yields ["a",
                            // "B"].
                            if (name == "keywords")
                            {
                                foreach (var keyword in value.Split(','))
                                {
                                    if (!entries[name].Contains(keyword.Trim(), StringComparer.OrdinalIgnoreCase))
                                        entries[name].Add(keyword.Trim());
                                }
                            }
                            else
                            {
                                // Other meta values are deduplicated with exact, case-sensitive
                                // string equality.
                                if (!entries[name].Contains(value))
                                    entries[name].Add(value);
                            }
                        }
                    }
                }
            }

            return entries;
        }

        private Dictionary<string, List<string>> ExtractLinks(HtmlDocument htmlDocument, List<string> linkKeys)
        {
            var entries = new Dictionary<string, List<string>>();

            var links = htmlDocument.DocumentNode.SelectNodes("//link");
            if (links != null)
            {
                foreach (var link in links)
                {
                    if (link.Attributes["rel"] != null && link.Attributes["href"] != null)
                    {
                        // The whole rel value must appear in linkKeys with matching case, so
                        // "shortcut icon" must be listed exactly as written.
                        if ((linkKeys.Contains(link.Attributes["rel"].Value) || linkKeys.Contains("*")) && !string.IsNullOrEmpty(link.Attributes["href"].Value))
                        {
                            var rel = link.Attributes["rel"].Value.ToLower();
                            var href = link.Attributes["href"].Value;
                            if (!entries.ContainsKey(rel))
                                entries.Add(rel, new List<string>());

                            // Hrefs are deduplicated ignoring case, keeping the first spelling
                            // seen.
                            if (!entries[rel].Contains(href, StringComparer.OrdinalIgnoreCase))
                                entries[rel].Add(href);
                        }
                    }
                }
            }

            return entries;
        }
    }
}
