/*
 * Resolves and flattens list numbering in a Word numbering part. Lookups go from a num id to its
 * num instance, then through its abstractNumId to the abstract definition, then to a level by
 * index. RemoveListStyleLink copies levels from style-linked definitions into the definitions that
 * link to them, and RemoveListOverride folds each num's level overrides into a new definition of
 * its own; both edit the numbering element in place.
 */
namespace RallaRen
{
    using System.Collections.Generic;
    using System.Linq;

    internal class ListHandler
    {
        WordDocument                    m_document;
        /// <summary>
        /// Numbering root that every lookup searches and both Remove methods edit in place.
        /// </summary>
        DocumentFormat.OpenXml.Wordprocessing.Numbering m_numbering;

        public WordDocument Document
        {
            get
            {
                return m_document;
            }
            set
            {
                m_document = value;
            }
        }

        public DocumentFormat.OpenXml.Wordprocessing.Numbering NumberingInstance
        {
            get
            {
                return m_numbering;
            }
        }

        public ListHandler(WordDocument document, DocumentFormat.OpenXml.Wordprocessing.Numbering lists)
        {
            m_document = document;
            m_numbering = lists;            
        }

        public void RemoveListStyleLink()
        {            
            //copy all list levels for this list to abstractnum style
            foreach (DocumentFormat.OpenXml.Wordprocessing.AbstractNum list in m_numbering.Elements<DocumentFormat.OpenXml.Wordprocessing.AbstractNum>())
            {
                // A definition that points at a numbering style through numStyleLink gets the
                // levels of the definition that declares that style with styleLink.
                DocumentFormat.OpenXml.Wordprocessing.NumberingStyleLink linkId = list.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.NumberingStyleLink>();
                if (linkId != null)
                {
                    DocumentFormat.OpenXml.Wordprocessing.AbstractNum listDef = FindListStyleDef(linkId.Val);
                    if (listDef != null)
                    {
                        // Levels are appended, so any levels the linking definition already has
                        // stay in front of the copies.
                        AbstractNumHandler.CopyLevels(list, listDef);
                    }
                }
            }
        }

     
        public void RemoveListOverride()
        {
            foreach (DocumentFormat.OpenXml.Wordprocessing.NumberingInstance list in m_numbering.Elements<DocumentFormat.OpenXml.Wordprocessing.NumberingInstance>())
            {
                List<DocumentFormat.OpenXml.Wordprocessing.LevelOverride> overrides = list.Elements<DocumentFormat.OpenXml.Wordprocessing.LevelOverride>().ToList();
                // Nums without level overrides are left alone.
                if (overrides != null && overrides.Count > 0)
                {
                    // With no base definition found, the new definition ends up with no levels,
                    // since CopyLevels ignores a null source and OverrideAbstractNum only replaces
                    // levels that exist.
                    DocumentFormat.OpenXml.Wordprocessing.AbstractNum baseList = FindListStyleDef(list);
                    DocumentFormat.OpenXml.Wordprocessing.AbstractNum newList = new DocumentFormat.OpenXml.Wordprocessing.AbstractNum();
                    // The id is one above the highest existing definition id, e.g. existing ids
                    // 0, 2 and 5 give id 6.
                    int listsSize = m_numbering.Elements<DocumentFormat.OpenXml.Wordprocessing.AbstractNum>().Select(a => a.AbstractNumberId != null && a.AbstractNumberId.HasValue ? a.AbstractNumberId.Value + 1 : 0).DefaultIfEmpty(0).Max();

                    // Each new definition is appended before the next num is processed, so ids
                    // keep rising: in the example, a second num with overrides would get 7.
                    newList.AbstractNumberId = listsSize;

                    //copy all levels from base list to new one
                    AbstractNumHandler.CopyLevels(newList, baseList);

                    //process the override
                    AbstractNumHandler.OverrideAbstractNum(newList, overrides );

                    //set new list def and delete
                    DocumentFormat.OpenXml.Wordprocessing.AbstractNumId id = list.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.AbstractNumId>();
                    // The num is repointed at the new definition, adding abstractNumId when it had
                    // none; the base definition stays unchanged for other nums that share it.
                    if(id != null)
                        id.Val = newList.AbstractNumberId;
                    else
                    {
                        id = new DocumentFormat.OpenXml.Wordprocessing.AbstractNumId();
                        id.Val = newList.AbstractNumberId;

                        list.Append(id);
                    }
                                        
                    // Override levels whose index the base lacks are dropped, as only existing
                    // levels get replaced; removing the overrides afterwards keeps the clones
                    // already in the new definition.
                    m_numbering.Append(newList);                                                                    

                    //clear overrides now
                    list.RemoveAllChildren<DocumentFormat.OpenXml.Wordprocessing.LevelOverride>();
                }
            }
        }

     
        /// <summary>
        /// Reads the abstract definition only, so a level override still on the num is not
        /// reflected. E.g. numId "3" and ilvl "1" give the w:lvl with w:ilvl="1" in the definition
        /// num 3 points to, or null if any step is missing.
        /// </summary>
        public DocumentFormat.OpenXml.Wordprocessing.Level GetLevelProperty(string numId, string ilvl)
        {
            
            
            DocumentFormat.OpenXml.Wordprocessing.NumberingInstance list = FindListElement(numId);
            if (list == null)
                return null;

            DocumentFormat.OpenXml.Wordprocessing.AbstractNum listDef = FindListStyleDef(list);
            if (listDef == null)
                return null;

            return AbstractNumHandler.GetLevelProperty(listDef, ilvl);

            
        }
        /// <summary>
        /// Returns the first num whose numId text equals numID, or null.
        /// </summary>
        public DocumentFormat.OpenXml.Wordprocessing.NumberingInstance FindListElement(string numID)
        {
            foreach (DocumentFormat.OpenXml.Wordprocessing.NumberingInstance list in m_numbering.Elements<DocumentFormat.OpenXml.Wordprocessing.NumberingInstance>())
            {
                if (list.NumberID != null && (string)list.NumberID == numID)
                    return list;
            }

            return null;
        }
        /// <summary>
        /// Returns null for a null num or one without abstractNumId; otherwise the first definition
        /// whose id equals that value, compared as integers.
        /// </summary>
        public DocumentFormat.OpenXml.Wordprocessing.AbstractNum FindListStyleDef(DocumentFormat.OpenXml.Wordprocessing.NumberingInstance element)
        {
            if (element == null)
                return null;

            DocumentFormat.OpenXml.Wordprocessing.AbstractNumId id = element.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.AbstractNumId>();

            if (id == null)
                return null;

            foreach (DocumentFormat.OpenXml.Wordprocessing.AbstractNum list in m_numbering.Elements<DocumentFormat.OpenXml.Wordprocessing.AbstractNum>())
            {
              
                if (list.AbstractNumberId.Value == id.Val)
                    return list;
            }


            return null;
        }
        /// <summary>
        /// Returns the first definition whose styleLink value equals name, or null; definitions
        /// without styleLink are skipped.
        /// </summary>
        public DocumentFormat.OpenXml.Wordprocessing.AbstractNum FindListStyleDef(string name)
        {
            foreach (DocumentFormat.OpenXml.Wordprocessing.AbstractNum list in m_numbering.Elements<DocumentFormat.OpenXml.Wordprocessing.AbstractNum>())
            {
                DocumentFormat.OpenXml.Wordprocessing.StyleLink styleLink = list.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.StyleLink>();
                if (styleLink != null)
                {         
                    if (styleLink.Val == name)
                        return list;
                }
            }

            return null;
        }
    }
}
