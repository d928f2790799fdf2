using RallaRen.DocumentAssembly.Engine.Objects;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.ExceptionManagement;
using DocumentFormat.OpenXml;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace RallaRen.DocumentAssembly.Engine
{
    /// <summary>
    /// Encapsulates the state of an ongoing export operation.
    /// </summary>
    abstract class DocumentExportContext
    {
        /// <summary>
        /// Keyed by resource type, then by resource ID. It is not created in the shown constructor,
        /// so a subclass must set it before GetCacheSection runs.
        /// </summary>
        protected Dictionary<ResourceType, Dictionary<string, Resource>> m_resourceCache;

        /// <summary>
        /// Gets the top-level page being exported.
        /// </summary>
        protected PageObject TopLevelPage { get; private set; }

        protected bool m_isSkipHiddenText;

        protected Stack<ParagraphObject> m_textLayoutHistory = new Stack<ParagraphObject>();
        protected Stack<TableGridColObject> m_TableColHistory = new Stack<TableGridColObject>();
        
        /// <summary>
        /// Static per thread, and set to -1 when an export context is created. Any value other than -1
        /// makes ParagraphObject move the last written element into a new paragraph and reset this
        /// to -1.
        /// </summary>
        [ThreadStatic]
        public static int m_LastIndexTextObject = -1;

        /// <summary>
        /// Initializes the <see cref="DocumentExportContext" /> class.
        /// </summary>
        /// <param name="thisObj">The page object to export.</param>
        /// <param name="isSkipHiddenText">
        /// A <see cref="bool"/> value indicating whether hidden text is to be skipped.
        /// </param>
        public DocumentExportContext(PageObject thisObj, bool isSkipHiddenText)
        {
            TopLevelPage = thisObj;
            m_isSkipHiddenText = isSkipHiddenText;
            m_LastIndexTextObject = -1;
        }

        /// <summary>
        /// Gets whether text is to be skipped.
        /// </summary>
        public bool IsSkipHiddenText
        {
            get { return m_isSkipHiddenText; }
        }

        /// <summary>
        /// Gets the image object's width and height.
        /// This will be used at text layout to offset 
        /// the the writing of text belong the image by 
        /// proper amount
        /// </summary>
        private double m_totalImageWidth = 0;
        public double TotalImageWidth
        {
            get
            {
                return m_totalImageWidth;
            }
        }

        private double m_totalImageHeight = 0;

        /// <summary>
        /// Gets total height of all images present at each line.
        /// </summary>
        public double TotalImageHeight
        {
            get
            {
                return m_totalImageHeight;
            }
        }

        /// <summary>
        /// Indicates whether a drawing object must be rendered in the 
        /// inline layout space. This is required for drawing objects
        /// that are positioned inline as well as "top" and "bottom"
        /// drawings that appear right in front of a text object as
        /// their preceding sibling.
        /// </summary>
        /// <param name="drawing">The drawing object in question.</param>
        /// <returns><c>true</c>, if the drawing must be rendered inline.</returns>
        public abstract bool IsForcedInlineDrawing(DrawingObject drawing);

        /// <summary>
        /// Gets whether a drawing is an inline.
        /// </summary>
        /// <param name="drawing">The drawing object to check</param>
        /// <returns>
        /// <c>true</c> if <paramref name="drawing"/> is inline; <c>false</c> otherwise.
        /// </returns>
        public abstract bool IsInlineDrawing(DrawingObject drawing);

        /// <summary>
        /// Called when all objects directly under the page have been written.
        /// </summary>
        /// <param name="triggerObj">The object that triggered
        /// the end of the top-level block. Note that this object may
        /// be nested inside another object. Which is why this object
        /// is expected to keep track of that last top-level object
        /// it saw, and afterward trigger the end of the flow only
        /// if it is tailed by another object when <see cref="OnEndTopLevelObject"/>
        /// is next called.</param>
        /// 
        public abstract void OnEndTopLevelObject(BaseObject triggerObj);

        /// <summary>
        /// Called when the document's body flow has ended.
        /// </summary>
        public abstract void EndBodyFlow();

        /// <summary>
        /// Gets the geometric data for an image.
        /// </summary>
        /// <param name="drawing">The drawing object.</param>
        /// <returns>The geometric data for the drawing.</returns>
        public abstract DrawingData GetDrawingData(DrawingObject drawing);

        /// <summary>
        /// Gets the font ID for the specified font family name.
        /// </summary>
        /// <param name="familyName">The name of the font family for which
        /// to look up the ID.</param>
        /// <returns>The ID for the specified font family.</returns>
        public abstract string GetFontID(string familyName);

        /// <summary>
        /// Ends the font cursor flow.
        /// </summary>
        public abstract void EndFontCursorFlow();

        /// <summary>
        /// Called to check if caching is enabled or not
        /// for a Chart being processed.
        /// </summary>
        /// <returns>
        /// <c>true</c>, if charting cache is enabled <c>false</c> otherwise.
        /// </returns>
        public abstract bool IsChartingCacheEnabled();

        /// <summary>
        /// Called when a resource is loaded.
        /// </summary>
        /// <param name="type">The type of the resource.</param>
        /// <param name="resourceID">The resource ID.</param>
        /// <param name="resource">The loaded resource.</param>
        public virtual void OnResourceLoaded(ResourceType type, string resourceID,  WeakReference resource )
        {
            // The first resource stored for an ID wins and later loads are ignored. A collected
            // WeakReference stores null under that ID, and that null is then kept.
            Dictionary<string, Resource> cacheSection = GetCacheSection(type);
            if (!cacheSection.ContainsKey(resourceID))
            {
                cacheSection[resourceID] = resource.Target as Resource;
            }
        }

        /// <summary>
        /// Given a resource type, get the cache section associated with that resource type.
        /// </summary>
        /// <param name="type">The <see cref="ResourceType" /> value corresponding to the desired cache section.</param>
        /// <returns>The dictionary corresponding to the cache section with the supplied <paramref name="type" /></returns>
        protected Dictionary<string, Resource> GetCacheSection(ResourceType type)
        {
            // Creates and stores an empty section on first use of a type.
            Dictionary<string, Resource> resOfGivenType;
            if (m_resourceCache.TryGetValue(type, out resOfGivenType))
            {
                return resOfGivenType;
            }

            resOfGivenType = new Dictionary<string, Resource>();
            m_resourceCache[type] = resOfGivenType;
            return resOfGivenType;
        }
        /// <summary>
        /// For the given paragraph, will generate an invalid object for that paragraph.
        /// </summary>
        /// <param name="para">Paragraph to create invalid object for.</param>
        /// <param name="reason">Reason Text for invalid object becoming visible to the user.</param>
        /// <param name="type">Type of invalid object, Chart or drawing.</param>
        protected void ProcessUnrenderedOject(PageObject para, String reason, MissingElementType type)
        {
            // Any type other than Chart is reported as a drawing failure.
            DocumentWarning warning = DocumentWarning.DrawingObjectRenderFailed;
            switch (type)
            {
                case MissingElementType.Chart:
                    warning = DocumentWarning.ChartRenderFailed;
                    break;
            }
            Logger.LogDocumentRelatedWarning("Unable to process " + type.ToString() + ". Reason: " + reason, warning);
            ExportMessageHelper.AddInvalidObject(para.DocumentName, para.PageIndex, para.PageIndex + " " + reason);

        }
        /// <summary>
        /// Only direct DrawingObject children of the cell are checked. Their Parent is then the
        /// cell, not a paragraph, so the release branch runs only if the hierarchy was built
        /// differently. Indexing "alignment" throws when the attribute is missing.
        /// </summary>
        public void OnEndTopLevelObject(TableCellObject cell)
        {
            foreach (BaseObject child in cell.Children)
            {
                var image = child as DrawingObject;
                if (image == null)
                {
                    continue;
                }
                if (child.Parent is ParagraphObject && image.Attributes["alignment"] == "inline-left" )
                {
                    RemoveInlineConsumedSpace((ParagraphObject)child.Parent);
                }
            }
        }

        public abstract OpenXmlElement Write(PageObject page, OpenXmlElement elem);
        public abstract OpenXmlElement Write(ParagraphObject para, DrawingObject drawing, double parentWidth, OpenXmlElement elem);
        public abstract OpenXmlElement Write(ParagraphObject para, OpenXmlElement elem);
        public abstract OpenXmlElement WriteStandaloneDrawing(DrawingObject drawing, double pageWidth);
        public abstract void EndParagraph(OpenXmlElement paragraph);
        public abstract OpenXmlElement Write(TableObject table, OpenXmlElement elem);
        public abstract OpenXmlElement Write(TableGridObject tableGrid, OpenXmlElement elem);
        public abstract OpenXmlElement Write(TableGridColObject tableGridCol, OpenXmlElement elem);
        public abstract OpenXmlElement Write(TableRowObject row, OpenXmlElement elem);
        public abstract OpenXmlElement Write(TableCellObject cell, OpenXmlElement elem);
        public abstract void EndTable(OpenXmlElement table);
        public abstract void EndTableRow(OpenXmlElement row);
        public abstract void EndTableCell(OpenXmlElement cell);
        public abstract OpenXmlElement WriteStandaloneImage(ImageObject image, double pageWidth);
        public abstract OpenXmlElement Write(ImageObject image, OpenXmlElement elem);
        public abstract OpenXmlElement Write(DrawingObject image, OpenXmlElement elem, DrawingData imageData);
        public abstract OpenXmlElement Write(TextObject text, OpenXmlElement parent);

        /// <summary>
        /// Only paragraphs and tables reserve height; other objects reserve 0.
        /// </summary>
        public void ConsumeLayoutSpace(BaseObject obj)
        {
            double height = 0.0;
            var para = obj as ParagraphObject;
            if (para != null)
            {
                height = para.GetLayoutHeight(this);
            }

            var table = obj as TableObject;
            if (table != null)
            {
                height = table.GetLayoutHeight(this);
            }
            // consume the space to prevent html export from intruding on the space occupied by top/bottom drawings
            ConsumeLayoutSpaceInternal(height);
        }

        protected abstract void ConsumeLayoutSpaceInternal(double height);
        protected abstract void RemoveInlineConsumedSpace(ParagraphObject image);
        public abstract void ConsumeInlineLayoutSpace(double width);
  
    }
}
