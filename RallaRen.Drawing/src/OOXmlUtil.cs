using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Path = System.IO.Path;
using NonVisualDrawingProperties = DocumentFormat.OpenXml.Presentation.NonVisualDrawingProperties;
using NonVisualGraphicFrameProperties = DocumentFormat.OpenXml.Presentation.NonVisualGraphicFrameProperties;
using OleObject = DocumentFormat.OpenXml.Presentation.OleObject;
using PresentationMlGraphicFrame = DocumentFormat.OpenXml.Presentation.GraphicFrame;
using PresentationMlGroupShape = DocumentFormat.OpenXml.Presentation.GroupShape;
using PresentationMlGroupShapeProperties = DocumentFormat.OpenXml.Presentation.GroupShapeProperties;
using Table = DocumentFormat.OpenXml.Drawing.Table;
using TransformGroup = DocumentFormat.OpenXml.Drawing.TransformGroup;

namespace RallaRen
{
    /// <summary>
    /// Helper methods for OpenXML.
    /// </summary>
    public static class OOXmlUtil
    {
        /// <summary>
        /// Reads from the stream until the buffer is full or the stream ends.
        /// </summary>
        public static void ReadFully(Stream stream, byte[] buffer)
        {
            int offset = 0, read;
            while (offset < buffer.Length && (read = stream.Read(buffer, offset, buffer.Length - offset)) > 0)
                offset += read;
        }

        /// <summary>
        /// Gets the root element of the element tree the given element belongs to.
        /// </summary>
        /// <param name="child">Element.</param>
        /// <returns>Root element, or null if no element is passed.</returns>
        public static OpenXmlElement GetBaseElement(OpenXmlElement child)
        {
            // A null element yields null here, unlike GetPart, which throws on null input.
            if (child == null)
            {
                return null;
            }

            OpenXmlElement baseElement = child;
            // Climbs until an element with no parent is reached; for an element still attached to
            // a part this is the part root, for a detached subtree it is the topmost detached
            // element.
            while (baseElement.Parent != null)
            {
                baseElement = baseElement.Parent;
            }

            return baseElement;
        }

        /// <summary>
        /// Returns the <see cref="OpenXmlPart"/>that contains the <see cref="OpenXmlPartRootElement"/>.
        /// </summary>
        public static OpenXmlPart GetPart(OpenXmlPartRootElement partRootElement)
        {
            if (partRootElement == null)
            {
                throw new ArgumentNullException(nameof(partRootElement));
            }

            // Only the listed root types map to a part; any other root, including a detached
            // subtree top that is not a part root, ends in an ArgumentException.
            if (partRootElement is Document document)
            {
                return document.MainDocumentPart;
            }
            else if (partRootElement is Header header)
            {
                return header.HeaderPart;
            }
            else if (partRootElement is Footer footer)
            {
                return footer.FooterPart;
            }
            else if (partRootElement is Slide slide)
            {
                return slide.SlidePart;
            }
            else if (partRootElement is SlideMaster master)
            {
                return master.SlideMasterPart;
            }
            else if (partRootElement is DocumentFormat.OpenXml.Drawing.Charts.UserShapes userShapes)
            {
                return userShapes.ChartDrawingPart;
            }
            else
            {
                throw new ArgumentException("Unsupported part root element type: " + partRootElement.GetType().FullName);
            }
        }

        /// <summary>
        /// Gets the main part of the package corresponding to the element.
        /// </summary>
        /// <param name="element">Element.</param>
        /// <returns>Part instance.</returns>
        public static MainDocumentPart GetMainDocumentPart(OpenXmlElement element)
        {
            // The cast throws InvalidCastException when the tree root is not a part root element,
            // and a null element makes GetPart throw ArgumentNullException. First() throws if the
            // package has no main document part.
            return GetPart((OpenXmlPartRootElement)GetBaseElement(element))
                .OpenXmlPackage.GetPartsOfType<MainDocumentPart>().First();
        }

        /// <summary>
        /// Gets the <see cref="SlidePart"/> containing an element that is part
        /// of a PowerPoint slide.
        /// </summary>
        /// <param name="element">
        /// An element that is part of a PowerPoint slide.
        /// </param>
        /// <returns>
        /// The <see cref="SlidePart"/> of the target element.
        /// </returns>
        /// <exception cref="InvalidOperationException">
        /// The target element does not belong to a slide.
        /// </exception>
        public static SlidePart GetSlidePart(OpenXmlElement element)
        {
            // Starts from the part holding the element and walks up the part graph until a
            // SlidePart is reached.
            OpenXmlPart result = OOXmlUtil.GetPart((OpenXmlPartRootElement)GetBaseElement(element));
            while (!(result is SlidePart))
            {
                // Single() requires exactly one parent part at each step; a part shared by several
                // parents, or a chain ending with no parent, throws InvalidOperationException
                // instead of looping forever.
                result = result.GetParentParts().Single();
            }
            return (SlidePart)result;
        }

        /// <summary>
        /// Removes alternatecontent.choice and uses alternatecontent.choice fallback
        /// </summary>
        /// <param name="root">wordprocessingml or presentationml document part</param>
        public static void RemoveAlternateContentChoiceAndUseFallback(OpenXmlElement root)
        {
            if (root == null || root.ChildElements == null)
            {
                return;
            }

            // Very wide elements are left untouched, including their descendants, to bound the
            // cost of the recursive rewrite.
            if (SkipElement(root))
            {
                return;
            }

            for (int idx = 0; idx < root.ChildElements.Count; idx++)
            {
                OpenXmlElement child = root.ChildElements[idx];

                // This checks root, not child, and root is already known to pass at this point, so
                // the break does not trigger here; the count can only grow through the insertions
                // below.
                if (SkipElement(root))
                {
                    break;
                }

                // Children are processed before being unwrapped, so nested alternate content
                // inside the fallback or content element is already resolved when it is moved up.
                OOXmlUtil.RemoveAlternateContentChoiceAndUseFallback(child);
                if (child is AlternateContent)
                {
                    // Find the fallback content in alternate content element.
                    var fallback = child.ChildElements.FirstOrDefault<OpenXmlElement>(p => p is AlternateContentFallback);
                    // The wrapper is removed before its content is moved, so each insertion lands
                    // at the index the wrapper held, keeping the original order.
                    child.Remove();
                    if (fallback != null)
                    {
                        while (fallback.ChildElements.Count > 0)
                        {
                            OpenXmlElement fallbackChildElement = fallback.FirstChild;
                            fallbackChildElement.Remove();
                            // Each moved child is inserted at the current index, which is then
                            // advanced, so fallback children stay in document order.
                            root.InsertAt<OpenXmlElement>(fallbackChildElement, idx++);
                        }

                        // Restarts the scan from the first child because the sibling list changed;
                        // already resolved children are visited again, but they no longer contain
                        // wrappers. With no fallback the wrapper is dropped and the index is stepped
                        // back, so the next sibling at the same index is still visited.
                        idx = -1;
                    }
                    else
                    {
                        idx--;
                    }
                }
                else if (child is SdtElement sdtElement)//// for wordprocessingml documents whose child element is SdtElement like Document.Sdt
                {
                    // An SdtElement of a kind not listed keeps contentElement null, so it is
                    // removed with all of its content.
                    OpenXmlElement contentElement = null;
                    if (child is SdtBlock)
                    {
                        contentElement = child.GetFirstChild<SdtContentBlock>();
                    }
                    else if (child is SdtRun)
                    {
                        contentElement = child.GetFirstChild<SdtContentRun>();
                    }
                    else if (child is SdtRunRuby)
                    {
                        contentElement = child.GetFirstChild<SdtContentRunRuby>();
                    }
                    else if (child is SdtCell)
                    {
                        contentElement = child.GetFirstChild<SdtContentCell>();
                    }
                    else if (child is SdtRow)
                    {
                        contentElement = child.GetFirstChild<SdtContentRow>();
                    }

                    // Same unwrapping as for alternate content: the control is removed and its
                    // content takes its place in order.
                    child.Remove();
                    if (contentElement != null)
                    {
                        while (contentElement.ChildElements.Count > 0)
                        {
                            OpenXmlElement sdtChildElement = contentElement.FirstChild;
                            sdtChildElement.Remove();
                            root.InsertAt(sdtChildElement, idx++);
                        }

                        // Restarts the scan after the sibling list changed, the same way as for
                        // alternate content.
                        idx = -1;
                    }
                    else
                    {
                        idx--;
                    }
                }
            }
        }

        private static bool SkipElement(OpenXmlElement element)
        {
            // The limit is exclusive: an element with exactly 1000 children is still processed.
            if (element.ChildElements.Count > 1000)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Propagates the attributes defined in choice element to corresponding element(which does same kind of job) in fallback.
        /// Currently this method only handles from Choice to Fallback.
        /// </summary>
        /// <param name="root"></param>
        public static void PropagateAttributesFromAlternateContentChoiceToFallback(OpenXmlElement root)
        {
            if (root == null || root.ChildElements == null)
            {
                return;
            }

            if (SkipElement(root))
            {
                return;
            }

            for (int idx = 0; idx < root.ChildElements.Count; idx++)
            {
                OpenXmlElement child = root.ChildElements[idx];

                // Unlike the removal pass, a wide child ends the whole scan of this root with
                // return, so later siblings are not visited.
                if (SkipElement(child))
                {
                    return;
                }

                // Recursing first means nested alternate content is updated before the enclosing
                // one.
                OOXmlUtil.PropagateAttributesFromAlternateContentChoiceToFallback(child);
                if (child is AlternateContent)
                {
                    // Find the fallback content and choice content in alternate content element.
                    var choice = child.ChildElements.FirstOrDefault<OpenXmlElement>(p => p is AlternateContentChoice);
                    var fallback = child.ChildElements.FirstOrDefault<OpenXmlElement>(p => p is AlternateContentFallback);
                    if (choice != null && fallback != null)
                    {
                        // check only for ole 
                        OpenXmlElement choiceElement = choice.ChildElements.FirstOrDefault(p => p is OleObject);
                        // Only the first OLE object directly under choice and under fallback is
                        // compared; other children are ignored.
                        OpenXmlElement fallbackElement = fallback.ChildElements.FirstOrDefault(p => p is OleObject);
                        if (choiceElement != null && fallbackElement != null)
                        {
                            if (choiceElement.HasAttributes)
                            {
                                foreach (var item in choiceElement.GetAttributes())
                                {
                                    // A missing attribute is detected through the
                                    // KeyNotFoundException that GetAttribute raises; attributes
                                    // the fallback already has keep their fallback values.
                                    try
                                    {
                                        // check if element has attribute..if no then add the missing attribute in fallback
                                        fallbackElement.GetAttribute(item.LocalName, item.NamespaceUri);
                                    }
                                    catch (KeyNotFoundException)
                                    {
                                        // if attribute not found, then add them in the fallback element
                                        fallbackElement.SetAttribute(item);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Extracts the fallback content from an AlternateContent element.
        /// </summary>
        /// <param name="alternateContent">The AlternateContent element.</param>
        /// <returns>A list of OpenXmlElements present in the AlternateContentFallback.</returns>
        public static List<OpenXmlElement> GetFallbackContentFromAlternateContent(AlternateContent alternateContent)
        {
            if (alternateContent == null)
            {
                // A null argument gives an empty list rather than null, so callers can iterate
                // without checking.
                return new List<OpenXmlElement>();
            }

            var fallbackElements = new List<OpenXmlElement>();

            foreach (OpenXmlElement child in alternateContent.ChildElements)
            {
                // Every fallback child is collected, so a malformed element with several fallbacks
                // returns all of their content in order.
                if (child is AlternateContentFallback)
                {
                    // Collect all child elements within AlternateContentFallback
                    fallbackElements.AddRange(child.ChildElements);
                }
            }

            return fallbackElements;
        }

        /// <summary>
        /// Gets the temporary directory.
        /// </summary>
        /// <returns>A new temporary directory.</returns>
        public static string GetTemporaryDirectory()
        {
            // The random file name is combined with the temp path, so repeated calls give distinct
            // directories; the caller owns the directory and must delete it.
            string tempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempDirectory);
            return tempDirectory;
        }

        /// <summary>
        /// Dumps the input to the output.
        /// </summary>
        /// <param name="sourceStream">Source stream.</param>
        /// <param name="targetStream">Target stream.</param>
        public static void WriteTo(Stream sourceStream, Stream targetStream)
        {
            byte[] buffer = new byte[65536];
            int bytesRead;
            // Copies until Read returns 0, from the current source position to the end; neither
            // stream is rewound, flushed or closed.
            while ((bytesRead = sourceStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                targetStream.Write(buffer, 0, bytesRead);
            }
        }

        /// <summary>
        /// Returns xml dash pattern string for given preset dash value.
        /// Preset dash entries are same for all rendering units.
        /// The returned dash pattern is scaled based on the given line width.
        /// To take the thickness factor into count.
        /// </summary>
        /// <param name="presetDash">Preset dash.</param>
        /// <param name="sw">line width.</param>
        /// <returns>Dash pattern, or an empty string for solid lines.</returns>
        public static string ExpandPresetDash(PresetLineDashValues presetDash, float sw)
        {
            // Each pattern is dash,gap lengths as multiples of the line width. For example Dash
            // with sw = 2 gives "8,6", and SystemDashDot with sw = 2 gives "6,2,2,2".
            switch (presetDash)
            {
                case PresetLineDashValues.Dot:
                    {
                        // string.Format uses the invariant culture, so fractional widths always
                        // use a period as the decimal separator.
                        return string.Format(CultureInfo.InvariantCulture, "{0},{1}", 1 * sw, 3 * sw);
                    }

                case PresetLineDashValues.Dash:
                    {
                        return string.Format(CultureInfo.InvariantCulture, "{0},{1}", 4 * sw, 3 * sw);
                    }

                case PresetLineDashValues.LargeDash:
                    {
                        return string.Format(CultureInfo.InvariantCulture, "{0},{1}", 8 * sw, 3 * sw);
                    }

                case PresetLineDashValues.DashDot:
                    {
                        return string.Format(
                            CultureInfo.InvariantCulture,
                            "{0},{1},{2},{3}",
                            4 * sw,
                            3 * sw,
                            1 * sw,
                            3 * sw);
                    }

                case PresetLineDashValues.LargeDashDot:
                    {
                        return string.Format(
                            CultureInfo.InvariantCulture,
                            "{0},{1},{2},{3}",
                            8 * sw,
                            3 * sw,
                            1 * sw,
                            3 * sw);
                    }

                case PresetLineDashValues.LargeDashDotDot:
                    {
                        return string.Format(
                            CultureInfo.InvariantCulture,
                            "{0},{1},{2},{3},{4},{5}",
                            8 * sw,
                            3 * sw,
                            1 * sw,
                            3 * sw,
                            1 * sw,
                            3 * sw);
                    }

                case PresetLineDashValues.SystemDash:
                    {
                        return string.Format(CultureInfo.InvariantCulture, "{0},{1}", 3 * sw, 1 * sw);
                    }

                case PresetLineDashValues.SystemDot:
                    {
                        return string.Format(CultureInfo.InvariantCulture, "{0},{1}", 1 * sw, 1 * sw);
                    }

                case PresetLineDashValues.SystemDashDot:
                    {
                        return string.Format(
                            CultureInfo.InvariantCulture,
                            "{0},{1},{2},{3}",
                            3 * sw,
                            1 * sw,
                            1 * sw,
                            1 * sw);
                    }

                case PresetLineDashValues.SystemDashDotDot:
                    {
                        return string.Format(
                            CultureInfo.InvariantCulture,
                            "{0},{1},{2},{3},{4},{5}",
                            3 * sw,
                            1 * sw,
                            1 * sw,
                            1 * sw,
                            1 * sw,
                            1 * sw);
                    }

                case PresetLineDashValues.Solid:
                // Solid and any value not listed give an empty string, which callers treat as no
                // dash pattern.
                default:
                    break;
            }

            return string.Empty;
        }

        /// <summary>
        /// Retrieves the slide number of the specified Slide element.
        /// </summary>
        /// <param name="sld">Target slide element.</param>
        /// <returns>Slide number.</returns>
        internal static int GetSlideNumber(Slide sld)
        {
            int slideNumber = 0;

            // Reads the number from the part file name after its first five characters; for
            // example a name "slide12" gives 12.
            string target = Path.GetFileNameWithoutExtension(sld.SlidePart.Uri.ToString());
            // A name of five characters or fewer, or a suffix that is not an integer, leaves the
            // result at 0.
            if (target.Length > 5)
            {
                int.TryParse(target.Substring(5), out slideNumber);
            }

            return slideNumber;
        }

        /// <summary>
        /// Creates key to identify graphicframe element.
        /// </summary>
        /// <param name="slideNo">slide number.</param>
        /// <param name="graphicFrameString">graphicframe element as string.</param>
        /// <returns>returns graphicframe identification key as string.</returns>
        public static string MakeGraphicFrameKey(int slideNo, string graphicFrameString)
        {
            // The key joins the number and the serialized frame with '|'; for example slide 3
            // gives "3|" followed by the frame XML.
            return string.Format("{0}|{1}", slideNo, graphicFrameString);
        }

        /// <summary>
        ///  Returns the nearest ancestor of specified type for the given drawing element.
        /// </summary>
        public static T GetAncestor<T>(OpenXmlElement element) where T : OpenXmlElement
        {
            OpenXmlElement ancestor = element;
            // The element itself is tested first, so an element of type T returns itself; null
            // input or no match returns null.
            while (ancestor != null)
            {
                if (ancestor is T)
                {
                    break;
                }

                ancestor = ancestor.Parent;
            }

            return ancestor as T;
        }

        /// <summary>
        /// Gets the name of the passed Graphic Frame
        /// </summary>
        /// <param name="graphicFrame">Graphic Frame element</param>
        /// <returns>Name of the Graphic Frame or an empty string in case Name Attribute is not found</returns>
        public static string GetGraphicFrameName(PresentationMlGraphicFrame graphicFrame)
        {
            if (graphicFrame == null)
            {
                return string.Empty;
            }

            NonVisualGraphicFrameProperties nonVisGraphicFrameProp = null;
            foreach (var item in graphicFrame.ChildElements)
            {
                nonVisGraphicFrameProp = item as NonVisualGraphicFrameProperties;
                if (nonVisGraphicFrameProp != null)
                {
                    break;
                }
            }

            if (nonVisGraphicFrameProp == null)
            {
                return string.Empty;
            }

            NonVisualDrawingProperties nonVisDrawingprops = null;
            foreach (var item in nonVisGraphicFrameProp.ChildElements)
            {
                nonVisDrawingprops = item as NonVisualDrawingProperties;
                if (nonVisDrawingprops != null)
                {
                    break;
                }
            }

            if (nonVisDrawingprops == null || nonVisDrawingprops.Name == null || nonVisDrawingprops.Name.Value == null)
            {
                return string.Empty;
            }

            return nonVisDrawingprops.Name.Value;
        }

        /// <summary>
        /// Gets the transform group XML element of a PresentationML GroupShape element.
        /// </summary>
        /// <param name="groupShape">GroupShape element from which to extract the TransformGroup element.</param>
        /// <returns>Extracted PresentationML TransformGroup element.</returns>
        /// <remarks>
        /// If the specified element is not a GroupShape element, this method will return null. If the specified element
        /// is a GroupShape, but if it does not define a XfrmGroup element, this method will return null.
        /// </remarks>
        public static TransformGroup GetTransformGroup(OpenXmlElement groupShape)
        {
            // The exact type is compared, so a subclass of the group shape type would not match.
            if (groupShape.GetType() != typeof(PresentationMlGroupShape))
            {
                return null;
            }

            TransformGroup transformGroup = null;
            var groupShapePropertiesQuery =
                from sp in groupShape.Descendants<PresentationMlGroupShapeProperties>()
                select sp;

            // Descendants is searched, so the first group properties found in document order is
            // used, not only a direct child.
            if (groupShapePropertiesQuery.Count() != 0)
            {
                var xfrmGroupElementQuery =
                    from xfrmgrp in groupShapePropertiesQuery.First().Descendants<TransformGroup>()
                    select xfrmgrp;
                if (xfrmGroupElementQuery.Count() != 0)
                {
                    transformGroup = xfrmGroupElementQuery.First();
                }
            }

            return transformGroup;
        }

        /// <summary>
        /// Gets the transform group list in root to leaf order relevant to the given Ole Drawing XML.
        /// </summary>
        /// <param name="ooxmlElement">Base OOXML element from which to extract the transform group.</param>
        /// <returns>List of XfrmGroup elements.</returns>
        public static List<TransformGroup> GetTransformGroupList(OpenXmlElement ooxmlElement)
        {
            List<TransformGroup> transformGroupList = new List<TransformGroup>();
            OpenXmlElement parentElement = ooxmlElement.Parent;
            // Collection stops at the first ancestor that is not a group shape with a transform
            // group, so groups above a plain ancestor are never included.
            while (parentElement != null)
            {
                // Get group shape transform group, if any.
                TransformGroup groupShapeTransformGroup = GetTransformGroup(parentElement);

                // If no group shape transform group found, we have exhausted all containing group shapes.
                if (groupShapeTransformGroup == null)
                {
                    break;
                }

                // Transforms are added from the nearest group outward, so the first entry belongs
                // to the innermost group.
                transformGroupList.Add(groupShapeTransformGroup);
                parentElement = parentElement.Parent;
            }

            return transformGroupList;
        }
    }
}
