/*
 * Lists a table style's conditional formatting entries and merges one such list into another by
 * entry type.
 */
using DocumentFormat.OpenXml.Wordprocessing;
using System.Collections.Generic;

namespace RallaRen
{
    internal class TableStylePropertiesList : List<TableStylePr>
    {
        /// <summary>
        /// Returns the first entry of the given type, or null.
        /// </summary>
        public TableStylePr FindConditionalProperty(TableStyleOverrideValues type)
        {
            foreach (TableStylePr item in this)
            {
                if (item.TableStyleType == type)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// For each source entry, merges it into the first destination entry of the same type, or
        /// appends a new entry when none exists. Example: merging source {firstRow, lastRow} into
        /// destination {firstRow} merges firstRow and appends a copy of lastRow.
        /// </summary>
        public void CopyPropertiesTo(TableStylePropertiesList destination)
        {
            foreach (TableStylePr item in this)
            {
                bool found = false;
                TableStylePr tableStylePr = null;
                foreach (TableStylePr existing in destination)
                {
                    if (item.TableStyleType == existing.TableStyleType)
                    {
                        found = true;
                        item.CopyImpl(existing);
                        break;
                    }
                }
                if (!found)
                {
                    tableStylePr = new TableStylePr();
                    item.CopyPropertyTo(ref tableStylePr);
                    tableStylePr.TableStyleType = item.TableStyleType;
                    destination.Add(tableStylePr);
                }
            }
        }
    }
}
