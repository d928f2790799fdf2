/*
 * Copies and replaces the levels of Word numbering definitions (w:abstractNum) on Open XML
 * elements. Levels are always cloned before insertion, so source and destination never share a
 * node. ListHandler fills a new definition with CopyLevels, then applies a num's level overrides
 * with OverrideAbstractNum; GetLevelProperty finds one level by its index.
 */
namespace RallaRen
{
    using System.Collections.Generic;
    using System.Linq;

    internal static class AbstractNumHandler
    {
        /// <summary>
        /// Only the first Level of each side is touched: it replaces the destination's first Level,
        /// or is appended when the destination has none. A null source, or a source without levels,
        /// leaves the destination unchanged.
        /// </summary>
        public static void CopyFirstLevel(DocumentFormat.OpenXml.Wordprocessing.AbstractNum destination, DocumentFormat.OpenXml.Wordprocessing.AbstractNum source)        
        {
            if (source != null)
            {
                DocumentFormat.OpenXml.Wordprocessing.Level dataTarget = destination.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Level>();
                DocumentFormat.OpenXml.Wordprocessing.Level dataSource = source.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Level>();

                if (dataSource != null)
                {
                    if (dataTarget == null)
                        destination.Append(dataSource.CloneNode(true));
                    else
                        destination.ReplaceChild(dataSource.CloneNode(true), dataTarget);
                }
            }
        }
        /// <summary>
        /// Appends a clone of every Level child of source in document order and skips other
        /// children; levels already in destination are kept, so the copies land after them.
        /// </summary>
        public static void CopyLevels(DocumentFormat.OpenXml.Wordprocessing.AbstractNum destination, DocumentFormat.OpenXml.Wordprocessing.AbstractNum source)
        {
            if (source != null)
            {                                                             
                foreach(DocumentFormat.OpenXml.OpenXmlElement o in source.ChildElements)
                {
                    DocumentFormat.OpenXml.Wordprocessing.Level dataSource = o as DocumentFormat.OpenXml.Wordprocessing.Level;
                    if (dataSource != null)
                    {
                        destination.Append(dataSource.CloneNode(true));
                    }
                }                
            }
        }
        /// <summary>
        /// Matches on the level index as text, so id "2" finds the level with w:ilvl="2"; the first
        /// match is returned, or null when none matches.
        /// </summary>
        public static DocumentFormat.OpenXml.Wordprocessing.Level GetLevelProperty(DocumentFormat.OpenXml.Wordprocessing.AbstractNum listDef, string id)
        {            
            foreach(var level in listDef.Elements<DocumentFormat.OpenXml.Wordprocessing.Level>())
            {
                if ((string)level.LevelIndex == id)
                    return level;
            }

            return null;
        }
        public static void OverrideAbstractNum(DocumentFormat.OpenXml.Wordprocessing.AbstractNum destination, List<DocumentFormat.OpenXml.Wordprocessing.LevelOverride> overridesList)
        {
            IEnumerable<DocumentFormat.OpenXml.Wordprocessing.Level> levels = destination.Elements<DocumentFormat.OpenXml.Wordprocessing.Level>();
            if (levels == null)
                return;

            // Snapshot taken before the loop, since ReplaceChild below changes destination's
            // children while the levels are still being walked.
            List<DocumentFormat.OpenXml.Wordprocessing.Level> levelsList = levels.ToList();                                

            for (int i = 0; i < levelsList.Count; i++)
            {
                DocumentFormat.OpenXml.Wordprocessing.Level originalLevel = levelsList[i];
                foreach (DocumentFormat.OpenXml.Wordprocessing.LevelOverride levelOverride in overridesList)
                {
                    if (levelOverride.LevelIndex != null && originalLevel.LevelIndex != null && levelOverride.LevelIndex.Value == originalLevel.LevelIndex.Value)
                    {
                        DocumentFormat.OpenXml.Wordprocessing.Level overrideLevel = levelOverride.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Level>();
                        // An override with no Level child changes nothing.
                        if (overrideLevel != null)
                        {                            
                            DocumentFormat.OpenXml.Wordprocessing.Level newLevel = (DocumentFormat.OpenXml.Wordprocessing.Level)overrideLevel.CloneNode(true);
                            destination.ReplaceChild(newLevel, originalLevel);
                            // Tracks the node now in the tree, so a later override with the same
                            // index replaces this clone and the last matching override wins.
                            originalLevel = newLevel;
                        }
                    }
                }
            }         
        }
    }
}
