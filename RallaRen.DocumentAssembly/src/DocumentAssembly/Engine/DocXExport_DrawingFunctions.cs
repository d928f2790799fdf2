/*
 * Builds the drawing layout for the Word export: either a DrawingML anchor that positions a
 * drawing, or a legacy VML shape inside a run. CreateDrawingAnchor reads positioning attributes
 * from the DrawingObject and sizes from DrawingData to fill the wp:anchor children. It calls
 * AppendWrap, which chooses the wrap mode from the page's file type, the object's parent and
 * whether it is absolutely positioned. Each anchor takes the next value of the shared m_DocPropId
 * counter. AddVmlShape writes a VML shape with a CSS-like style string instead, or a placeholder
 * when the VML type is "none".
 */
using System;
using System.Linq;
using DocumentFormat.OpenXml;
using RallaRen.DocumentAssembly.Engine.Objects;

namespace RallaRen.DocumentAssembly.Engine
{
    internal partial class DocXExport : DocumentExportContext
    {
        /// <summary>
        /// Returns an anchor without its graphic content. The Append calls run in the child order
        /// the wp:anchor schema requires (simplePos, positionH, positionV, extent, effectExtent,
        /// wrap, docPr, cNvGraphicFramePr), so reordering them breaks the document structure.
        /// </summary>
        private DocumentFormat.OpenXml.Drawing.Wordprocessing.Anchor CreateDrawingAnchor(DrawingObject drawingObj, DrawingData dd)
        {
            var returnValue = new DocumentFormat.OpenXml.Drawing.Wordprocessing.Anchor()
            {
                DistanceFromTop = 0,
                DistanceFromBottom = 0,
                DistanceFromLeft = 0,
                DistanceFromRight = 0,
                SimplePos = false,
                RelativeHeight = 0,
                BehindDoc = false,
                Locked = false,
                LayoutInCell = true,
                AllowOverlap = true
            };

            // Initialize SimplePosition to Zero
            returnValue.Append(new OpenXmlElement[]
            {
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.SimplePosition
                {
                    // SimplePos is false, so this element is ignored for layout, but the schema
                    // still requires it to be present.
                    X = 0,
                    Y = 0
                }
            });


            // Only an exact "absolute" value takes the explicit-offset path. A missing or
            // different "pos" falls through to the default centred layout.
            if (drawingObj.Attributes.ContainsKey("pos") && drawingObj.Attributes["pos"] == "absolute")
            {
                double posX = 0;
                if (drawingObj.Attributes.ContainsKey("x"))
                {
                    // If the value does not parse, TryParse sets posX to 0, so bad input silently
                    // places the drawing at the reference origin.
                    double.TryParse(drawingObj.Attributes["x"], out posX);
                }
                double posY = 0;
                if (drawingObj.Attributes.ContainsKey("y"))
                {
                    double.TryParse(drawingObj.Attributes["y"], out posY);
                }

                // A missing relative-to or alignment attribute stays null, and
                // GetHorizontalPosition and GetVerticalPosition receive that null.
                string hRelative = null;
                if (drawingObj.Attributes.ContainsKey("h-relative-to"))
                {
                    hRelative = drawingObj.Attributes["h-relative-to"];
                }

                string vRelative = null;
                if (drawingObj.Attributes.ContainsKey("v-relative-to"))
                {
                    vRelative = drawingObj.Attributes["v-relative-to"];
                }

                string hAlign = null;
                if (drawingObj.Attributes.ContainsKey("h-align"))
                {
                    hAlign = drawingObj.Attributes["h-align"];
                }

                string vAlign = null;
                if (drawingObj.Attributes.ContainsKey("v-align"))
                {
                    vAlign = drawingObj.Attributes["v-align"];
                }

                returnValue.Append(new OpenXmlElement[]
                {
                    GetHorizontalPosition(posX, hRelative, hAlign)
                });

                returnValue.Append(new OpenXmlElement[]
                {
                    GetVerticalPosition(posY, vRelative, vAlign)
                });
            }
            else
            {
                // Non-absolute drawings are centred horizontally on the page and placed at zero
                // vertical offset from their paragraph, whatever x, y or alignment attributes they
                // carry.
                returnValue.Append(new OpenXmlElement[]
                {
                    new DocumentFormat.OpenXml.Drawing.Wordprocessing.HorizontalPosition
                    {
                        RelativeFrom = DocumentFormat.OpenXml.Drawing.Wordprocessing.HorizontalRelativePositionValues.Page,
                        HorizontalAlignment = new DocumentFormat.OpenXml.Drawing.Wordprocessing.HorizontalAlignment("center")
                    }
                });

                returnValue.Append(new OpenXmlElement[]
                {
                    new DocumentFormat.OpenXml.Drawing.Wordprocessing.VerticalPosition
                    {
                        RelativeFrom = DocumentFormat.OpenXml.Drawing.Wordprocessing.VerticalRelativePositionValues.Paragraph,
                        PositionOffset = new DocumentFormat.OpenXml.Drawing.Wordprocessing.PositionOffset("0")
                    }
                });
            }

            returnValue.Append(new OpenXmlElement[]
            {
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent
                {
                    // The extent is in EMUs. The pixel size is converted and passed through
                    // Utils.SafeAbs before the cast to long, which drops any fractional EMU.
                    Cx = (long)Utils.SafeAbs(PixelsToEmus(dd.Width)),
                    Cy = (long)Utils.SafeAbs(PixelsToEmus(dd.Height))
                }
            });

            returnValue.Append(new OpenXmlElement[]
            {
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.EffectExtent
                {
                    LeftEdge = 0L,
                    RightEdge = 0L,
                    TopEdge = 0L,
                    BottomEdge = 0L,
                }
            });

            // The wrap element must come after effectExtent and before docProperties, so this call
            // cannot move.
            AppendWrap(drawingObj, returnValue);

            returnValue.Append(new OpenXmlElement[]
            {
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties
                {
                    // Post-increment gives this anchor the current counter value and advances the
                    // shared field, so each anchor built by this exporter gets a different Id.
                    Id = m_DocPropId++,
                    Name = "",
                }
            });


            returnValue.Append(new DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties());

            return returnValue;
        }

        private void AppendWrap(DrawingObject drawingObj, DocumentFormat.OpenXml.Drawing.Wordprocessing.Anchor anchor)
        {
            // A "ppt" or "pptx" source file-type on the page object overrides every other rule.
            // Such drawings never wrap text and skip the checks below.
            if (m_PageObject.Attributes.ContainsKey("file-type"))
            {
                string fileType = m_PageObject.Attributes["file-type"];
                if (fileType == "ppt" || fileType == "pptx")
                {
                    anchor.Append(new OpenXmlElement[]
                    {
                        new DocumentFormat.OpenXml.Drawing.Wordprocessing.WrapNone()
                    });
                    return;
                }
            }

            bool absolutePos = drawingObj.Attributes.ContainsKey("pos") && drawingObj.Attributes["pos"] == "absolute";
            // A drawing placed directly on the page, or one that is not absolutely positioned,
            // pushes text above and below it. For example, a page-level drawing with
            // pos="absolute" still gets WrapTopBottom here.
            if (drawingObj.Parent is PageObject || !absolutePos)
            {
                anchor.Append(new OpenXmlElement[]
                {
                    new DocumentFormat.OpenXml.Drawing.Wordprocessing.WrapTopBottom()
                });
            }
            else if (absolutePos)
            {
                // Reached only for an absolutely positioned drawing whose parent is not the page.
                // It floats without displacing surrounding text.
                anchor.Append(new OpenXmlElement[]
                {
                    new DocumentFormat.OpenXml.Drawing.Wordprocessing.WrapNone()
                });
            }
            else
            {
                anchor.Append(new OpenXmlElement[]
                {
                    new DocumentFormat.OpenXml.Drawing.Wordprocessing.WrapSquare
                    {
                        WrapText = DocumentFormat.OpenXml.Drawing.Wordprocessing.WrapTextValues.BothSides
                    }
                });
            }
        }

        internal override void AddVmlShape(DrawingObject drawingObj, OpenXmlElement parent, DrawingData dd)
        {
            // The "vml-id" attribute is read with the indexer, so the caller must supply it. The
            // same value later becomes the shape's Type.
            string vmlType = drawingObj.Attributes["vml-id"];
            if (vmlType == "none")
            {
                Logger.Warn("VML shape type not supported.");
                // For the "none" type, a warning is logged and a missing-drawing placeholder is
                // added to the parent in place of a shape.
                AddMissingElementPlaceholder(drawingObj, parent, dd, MissingElementType.Drawing);
                return;
            }

            string fillColor = dd.FillColorString;
            string strokeColor = dd.StrokeColorString;
            double? strokeWidth = dd.StrokeWidth;
            double rotation = dd.Rotation;
            double x = dd.X;
            double y = dd.Y;
            double width = dd.Width;
            double height = dd.Height;

            // The group check runs before anything is appended to the run. A drawing with nested
            // DrawingObject children therefore adds no output at all, not even a placeholder.
            if (drawingObj.Children.FirstOrDefault(e => e is DrawingObject) != null)
            {
                // We don't support groups in VML - these are typically pictures
                // moved outside of the groups to accommodate odd "behind" arrangements in PowerPoint
                return;
            }

            // Callers must pass a Run as the parent, because the explicit cast throws for any
            // other element type.
            DocumentFormat.OpenXml.Wordprocessing.Run r = (DocumentFormat.OpenXml.Wordprocessing.Run)parent;
            DocumentFormat.OpenXml.Wordprocessing.Picture picture = new DocumentFormat.OpenXml.Wordprocessing.Picture();
            r.Append(new OpenXmlElement[] { picture });

            string horizRel = null;
            if (drawingObj.Attributes.ContainsKey("h-relative-to"))
            {
                horizRel = drawingObj.Attributes["h-relative-to"];
            }

            string vertRel = null;
            if (drawingObj.Attributes.ContainsKey("v-relative-to"))
            {
                vertRel = drawingObj.Attributes["v-relative-to"];
            }

            string horizAlign = null;
            if (drawingObj.Attributes.ContainsKey("h-align"))
            {
                horizAlign = drawingObj.Attributes["h-align"];
            }

            string vertAlign = null;
            if (drawingObj.Attributes.ContainsKey("v-align"))
            {
                vertAlign = drawingObj.Attributes["v-align"];
            }

            var shape = new DocumentFormat.OpenXml.Vml.Shape();
            picture.Append(shape);
            shape.Type = drawingObj.Attributes["vml-id"];
            // Position and size are written in points. Relative-to parts are added only when
            // present. Alignment parts are also left out when the value is "absolute", so an
            // h-align of "absolute" keeps the margin-left offset as the only horizontal placement.
            // Rotation is converted by RadToFD and written with the fd unit.
            shape.Style = "position:absolute;margin-left:" + PixelsToPoints(x) + "pt;margin-top:" + PixelsToPoints(y) + "pt;width:" + PixelsToPoints(width) + "pt;height:" + PixelsToPoints(height) + "pt"
                    + (string.IsNullOrEmpty(horizRel) ? string.Empty : ";mso-position-horizontal-relative:" + horizRel)
                    + (string.IsNullOrEmpty(vertRel) ? string.Empty : ";mso-position-vertical-relative:" + vertRel)
                    + (string.IsNullOrEmpty(horizAlign) || horizAlign == "absolute" ? string.Empty : ";mso-position-horizontal:" + horizAlign)
                    + (string.IsNullOrEmpty(vertAlign) || vertAlign == "absolute" ? string.Empty : ";mso-position-vertical:" + vertAlign)
                    + ";rotation:" + RadToFD(rotation) + "fd";

            // Colour strings are prefixed with "#" here, so DrawingData must supply them without
            // one. A null colour becomes "none", which turns off the fill.
            if (fillColor != null)
            {
                shape.FillColor = ("#" + fillColor);
            }
            else
            {
                shape.FillColor = "none";
            }

            if (strokeColor != null)
            {
                shape.StrokeColor = ("#" + strokeColor);
            }
            else
            {
                // A null stroke colour likewise disables the outline.
                shape.StrokeColor = "none";
            }

            // When no stroke width is given, StrokeWeight is left unset and the VML default
            // applies.
            if (strokeWidth != null)
            {
                shape.StrokeWeight = (PixelsToPoints(strokeWidth.Value) + "pt");
            }

            // The wrap rule mirrors AppendWrap only in part: page-level shapes wrap top and
            // bottom, and every other shape wraps square on both sides, whether or not it is
            // absolutely positioned.
            if (drawingObj.Parent is PageObject)
            {
                shape.Append(new OpenXmlElement[] { new DocumentFormat.OpenXml.Vml.Wordprocessing.TextWrap { Type = DocumentFormat.OpenXml.Vml.Wordprocessing.WrapValues.TopAndBottom } });
            }
            else
            {
                shape.Append(new OpenXmlElement[] { new DocumentFormat.OpenXml.Vml.Wordprocessing.TextWrap { Type = DocumentFormat.OpenXml.Vml.Wordprocessing.WrapValues.Square, Side = DocumentFormat.OpenXml.Vml.Wordprocessing.WrapSideValues.Both } });
            }
        }
    }
}
