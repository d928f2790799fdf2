/*
 * Tab is the inline node for a tab and hands itself to the builder's AddTab; Bullet also creates
 * one when its marker fills its width. TabStop turns a tab-stop attribute into a list of stops
 * sorted by position. The attribute holds position:type:pattern entries separated by ';'. For each
 * field it cannot read, TabStop logs a warning and falls back to a default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaRen.LayoutEngine
{
    internal class Tab : XmlObject
    {
        public Tab(System.Collections.Generic.Dictionary<string, string> attributes)
        {
            m_properties = new Properties(attributes);
        }

        public override void Process(XmlObjectIterator iter, FixedDocumentBuilder builder)
        {
            builder.AddTab(this);
        }

        public override bool IsInlineLeafType()
        {
            return true;
        }

        public override bool HasInlineContent()
        {
            return true;
        }
    }

    public sealed class TabStop
    {
        float m_Position;
        TabStopType m_Type;
        TabPattern m_Pattern;

        /// <summary>
        /// Private, so ParseTabStops is the only way to create stops.
        /// </summary>
        private TabStop(float position, TabStopType type, TabPattern pattern)
        {
            m_Position = position;
            m_Type = type;
            m_Pattern = pattern;
        }

        public float Position
        {
            get { return m_Position; }
        }

        public TabStopType Type
        {
            get { return m_Type; }
        }

        public TabPattern Pattern
        {
            get { return m_Pattern; }
        }

        /// <summary>
        /// Example: "72:c:.;36:l:n" gives a Left stop at 36 with no pattern, then a Center stop at
        /// 72 with a dot pattern. Null, empty or whitespace input gives an empty list. Entries with
        /// fewer than three ':' parts are skipped without a warning, and parts past the third are
        /// ignored. The position is parsed with the current culture.
        /// </summary>
        public static List<TabStop> ParseTabStops(string attr)
        {
            List<TabStop> result = new List<TabStop>();
            if (attr == null)
            {
                return result;
            }
            if (string.IsNullOrEmpty(attr.Trim()))
            {
                return result;
            }
            string[] tabStops = attr.Split(';');
            foreach (string tabStop in tabStops)
            {
                string[] parts = tabStop.Split(':');
                if (parts.Length >= 3)
                {
                    float position;
                    if (!float.TryParse(parts[0], out position))
                    {
                        Logger.Warn("Failed to parse tab stop position value as float: '" + parts[0] + "'. Defaulting to 0.");
                        position = 0;
                    }
                    TabStopType type = ParseType(parts[1]);
                    TabPattern pattern = ParsePattern(parts[2]);
                    result.Add(new TabStop(position, type, pattern));
                }
            }
            // OrderBy is stable, so stops at the same position keep their input order.
            result = result.OrderBy(x => x.Position).ToList();
            return result;
        }

        /// <summary>
        /// Codes l, c and r match ignoring case; anything else falls back to
        /// LayoutInfo.DefaultTabStopType.
        /// </summary>
        private static TabStopType ParseType(string str)
        {
            if (string.Compare(str, "l", true) == 0)
            {
                return TabStopType.Left;
            }
            else if (string.Compare(str, "c", true) == 0)
            {
                return TabStopType.Center;
            }
            else if (string.Compare(str, "r", true) == 0)
            {
                return TabStopType.Right;
            }
            Logger.Warn("Unknown value for tab stop type: '" + str + "'. Defaulting to LayoutInfo.DefaultTabStopType (Left).");
            return LayoutInfo.DefaultTabStopType;
        }

        /// <summary>
        /// Codes n, ., - and _ select the pattern; anything else falls back to
        /// LayoutInfo.DefaultTabPattern.
        /// </summary>
        private static TabPattern ParsePattern(string str)
        {
            if (string.Compare(str, "n", true) == 0)
            {
                return TabPattern.None;
            }
            else if (string.Compare(str, ".", true) == 0)
            {
                return TabPattern.Dot;
            }
            else if (string.Compare(str, "-", true) == 0)
            {
                return TabPattern.Hyphen;
            }
            else if (string.Compare(str, "_", true) == 0)
            {
                return TabPattern.Underscore;
            }
            Logger.Warn("Unknown value for tab pattern: '" + str + "'. Defaulting to LayoutInfo.DefaultTabPattern (None).");
            return LayoutInfo.DefaultTabPattern;
        }
    }
}
