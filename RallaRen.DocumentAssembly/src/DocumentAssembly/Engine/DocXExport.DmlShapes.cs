/*
 * Converts one DrawingML preset shape into a WordprocessingML anchored drawing and appends it to
 * the run it is given. AddDmlShape first sorts out shapes whose preset is "none": it relabels them
 * as "rect", hands them to AddShapeUsingPath, or puts a placeholder in their place. For every
 * other shape it reads size, position, colours and rotation from the DrawingData, and keeps the
 * running minimum z-index in shared fields. It then builds an anchor holding a locked canvas, a
 * group and one preset-geometry shape, appending each element in the order the schema requires.
 */
using System;
using System.Linq;

using RallaRen.DocumentAssembly.Engine.Objects;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Drawing.Pictures;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;

using RallaRen.DocumentAssembly.Engine.Objects.Drawings;

using LockedCanvas = DocumentFormat.OpenXml.Drawing;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using Anchor = DocumentFormat.OpenXml.Drawing.Wordprocessing.Anchor;

namespace RallaRen.DocumentAssembly.Engine
{
    partial class DocXExport : DocumentExportContext
    {
        #region DrawingML elements
        /// <summary>
        /// Returns without adding anything for a "rect" preset that has a TextObject child. Across
        /// calls it updates m_MinZ and m_StartedComputingZ and advances m_DocPropId by one for each
        /// drawing it emits.
        /// </summary>
        internal override void AddDmlShape(DrawingObject drawingObj, OpenXmlElement parent, DrawingData dd)
        {
            // The indexer is read directly, so the "dml-id" attribute must be present. Presets
            // other than "none" skip this block.
            if ("none" == drawingObj.Attributes["dml-id"])
            {
                if (IsTextbox(drawingObj))
                {
                    // Changing the attribute on the shared object means the "rect" test further
                    // down sees the new value.
                    drawingObj.Attributes["dml-id"] = "rect";
                    Logger.Warn("DrawingML shape is not supported but contains child text. Displaying as regular textbox.");
                }
                else
                {
                    // A "none" shape with no text is kept only when one of its children is a
                    // GroupObject. That case is drawn by AddShapeUsingPath rather than as a
                    // preset.
                    if (null != drawingObj.Children.FirstOrDefault(c => c is GroupObject))
                    {
                        AddShapeUsingPath(drawingObj, parent, dd);
                        return;
                    }
                    Logger.Warn("DrawingML shape is not supported and does not contain any child text. The shape will not be displayed.");
                    // Neither text nor a group child means nothing can be drawn, so a Drawing
                    // placeholder goes into the parent instead.
                    AddMissingElementPlaceholder(drawingObj, parent, dd, MissingElementType.Drawing);
                    return;
                }
            }

            String fillColor = dd.FillColorString;
            String strokeColor = dd.StrokeColorString;
            double? strokeWidth = dd.StrokeWidth;
            double rotationAngle = dd.Rotation;

            double position_x = dd.X;
            double position_y = dd.Y;
            double z = dd.ZIndex;
            double width = dd.Width;
            double height = dd.Height;

            // A "rect" that holds a TextObject produces no output here. This also covers shapes
            // relabelled above when they hold a TextObject.
            if (null != drawingObj.Children.FirstOrDefault(c => c is TextObject) && "rect" == drawingObj.Attributes["dml-id"])
            {
                return;
            }

            // The cast throws InvalidCastException if parent is not a Run, because the drawing
            // must sit inside a run.
            Run parentRun = (Run)parent;
            // m_MinZ ends up as the smallest z seen so far. For z values 5, 2 and 7 on three calls
            // it becomes 5, then 2, and stays 2. The first call only seeds it.
            if (m_StartedComputingZ == false)
            {
                m_MinZ = z;
                m_StartedComputingZ = true;
            }
            else
            {
                if (m_MinZ > z)
                {
                    m_MinZ = z;
                }
            }

            // The four placement attributes are optional. Each one stays null when its key is
            // missing and is passed to the position builders that way.
            String relPositionStringH = null;
            if (drawingObj.Attributes.ContainsKey("h-relative-to"))
            {
                relPositionStringH = drawingObj.Attributes["h-relative-to"];
            }

            String relPositionStringV = null;
            if (drawingObj.Attributes.ContainsKey("v-relative-to"))
            {
                relPositionStringV = drawingObj.Attributes["v-relative-to"];
            }

            String alignmentH = null;
            if (drawingObj.Attributes.ContainsKey("h-align"))
            {
                alignmentH = drawingObj.Attributes["h-align"];
            }

            String alignmentV = null;
            if (drawingObj.Attributes.ContainsKey("v-align"))
            {
                alignmentV = drawingObj.Attributes["v-align"];
            }

            Drawing drawing = new Drawing();
            // The Drawing is attached to the run before it is filled in. Everything after this is
            // appended onto the live tree.
            parentRun.Append(drawing);

            // RelativeHeight takes z cast to an unsigned integer, so a fractional z of 3.7 is
            // stored as 3. BehindDoc places the shape behind the text. Only the left and right
            // wrap distances are nonzero.
            Anchor anchorNode = new Anchor()
            {
                DistanceFromTop = (UInt32)0,
                DistanceFromBottom = (UInt32)0,
                DistanceFromLeft = (UInt32)114300,
                DistanceFromRight = (UInt32)114300,
                SimplePos = false,
                RelativeHeight = (UInt32)z,
                BehindDoc = true,
                Locked = false,
                LayoutInCell = true,
                AllowOverlap = true
            };
            drawing.Append(anchorNode);
            // The children of wp:anchor must follow schema order: simplePos, positionH, positionV,
            // extent, effectExtent, wrap, docPr, cNvGraphicFramePr, graphic. Reordering these
            // appends produces an invalid document.
            anchorNode.Append(new SimplePosition() { X = 0, Y = 0 });
            anchorNode.Append(GetHorizontalPosition(position_x, relPositionStringH, alignmentH));
            anchorNode.Append(GetVerticalPosition(position_y, relPositionStringV, alignmentV));
            // Width and height are converted from pixels to EMUs. The same converted size is
            // reused for every extent in the canvas below.
            anchorNode.Append(new Extent() { Cx = Utils.SafeAbs(PixelsToEmus(width)), Cy = Utils.SafeAbs(PixelsToEmus(height)) });
            anchorNode.Append(new EffectExtent() { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 });

            // The wrap element has to come right after effectExtent and before docPr.
            AppendWrap(drawingObj, anchorNode);

            // The post-increment gives each exported drawing its own docPr id. The counter lives
            // on the exporter, so ids keep rising across calls.
            anchorNode.Append(new DocProperties()
            {
                Id = m_DocPropId++,
                Name = ""
            });

            //<wp:cNvGraphicFramePr>...</wp:cNvGraphicFramePr>
            anchorNode.Append(new DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties() { GraphicFrameLocks = new GraphicFrameLocks() });

            //<a:graphic xmlns:a="http://schemas.openxmlformats.org/drawingml/2006/main">...</a:graphic>
            Graphic graphic = new Graphic();
            anchorNode.Append(graphic);
            GraphicData graphicData = new GraphicData();
            graphic.Append(graphicData);

            LockedCanvas.LockedCanvas.LockedCanvas lockedCanvas = new LockedCanvas.LockedCanvas.LockedCanvas();
            graphicData.Append(lockedCanvas);
            // The Uri tells readers that the graphicData holds a locked canvas, not a picture or
            // chart.
            graphicData.Uri = "http://schemas.openxmlformats.org/drawingml/2006/lockedCanvas";

            LockedCanvas.NonVisualGroupShapeProperties nonVisualGroupShapeProperties = new LockedCanvas.NonVisualGroupShapeProperties();
            lockedCanvas.Append(nonVisualGroupShapeProperties);

            // The non-visual ids inside the canvas are fixed at 0, 1 and 2. They only need to be
            // distinct within this one canvas.
            nonVisualGroupShapeProperties.NonVisualDrawingProperties = new LockedCanvas.NonVisualDrawingProperties()
            {
                Id = 0U,
                Name = ""
            };
            nonVisualGroupShapeProperties.NonVisualGroupShapeDrawingProperties = new LockedCanvas.NonVisualGroupShapeDrawingProperties();

            LockedCanvas.VisualGroupShapeProperties visualGroupShapeProperties = new LockedCanvas.VisualGroupShapeProperties();
            lockedCanvas.Append(visualGroupShapeProperties);

            LockedCanvas.Transform2D transform2D2 = new LockedCanvas.Transform2D();
            visualGroupShapeProperties.Append(transform2D2);
            transform2D2.Offset = new LockedCanvas.Offset() { X = 0L, Y = 0L };
            transform2D2.Extents = new LockedCanvas.Extents() { Cx = Utils.SafeAbs(PixelsToEmus(width)), Cy = Utils.SafeAbs(PixelsToEmus(height)) };
            // The canvas child offset equals the group's offset set below. The group's child
            // offset equals the shape's own offset. Because each child space lines up with its
            // container and all extents match, the shape fills the canvas at its full size.
            LockedCanvas.ChildOffset childOffset = new LockedCanvas.ChildOffset() { X = 6553200L, Y = 1744663L };
            transform2D2.Append(childOffset);
            LockedCanvas.ChildExtents childExtents = new LockedCanvas.ChildExtents() { Cx = Utils.SafeAbs(PixelsToEmus(width)), Cy = Utils.SafeAbs(PixelsToEmus(height)) };
            transform2D2.Append(childExtents);

            LockedCanvas.GroupShape groupShape = new LockedCanvas.GroupShape();
            lockedCanvas.Append(groupShape);

            LockedCanvas.NonVisualGroupShapeProperties nonVisualGroupShapeProperties2 = new LockedCanvas.NonVisualGroupShapeProperties();
            groupShape.Append(nonVisualGroupShapeProperties2);

            nonVisualGroupShapeProperties2.NonVisualDrawingProperties = new LockedCanvas.NonVisualDrawingProperties()
            {
                Id = 1U,
                Name = ""
            };
            nonVisualGroupShapeProperties2.NonVisualGroupShapeDrawingProperties = new LockedCanvas.NonVisualGroupShapeDrawingProperties() { GroupShapeLocks = new LockedCanvas.GroupShapeLocks() };

            LockedCanvas.VisualGroupShapeProperties visualGroupShapeProperties2 = new LockedCanvas.VisualGroupShapeProperties();
            groupShape.Append(visualGroupShapeProperties2);
            // Auto black-and-white mode is set on the group only. The shape itself carries no such
            // setting.
            visualGroupShapeProperties2.BlackWhiteMode = LockedCanvas.BlackWhiteModeValues.Auto;

            LockedCanvas.Transform2D transform2D1 = new LockedCanvas.Transform2D();
            visualGroupShapeProperties2.Append(transform2D1);
            transform2D1.Offset = new LockedCanvas.Offset() { X = 6553200L, Y = 1744663L };
            transform2D1.Extents = new LockedCanvas.Extents() { Cx = Utils.SafeAbs(PixelsToEmus(width)), Cy = Utils.SafeAbs(PixelsToEmus(height)) };
            LockedCanvas.ChildOffset childOffset2 = new LockedCanvas.ChildOffset() { X = 2057400L, Y = 5334000L };
            transform2D1.Append(childOffset2);
            LockedCanvas.ChildExtents childExtents2 = new LockedCanvas.ChildExtents() { Cx = Utils.SafeAbs(PixelsToEmus(width)), Cy = Utils.SafeAbs(PixelsToEmus(height)) };
            transform2D1.Append(childExtents2);


            LockedCanvas.Shape shape = new LockedCanvas.Shape();
            groupShape.Append(shape);

            shape.NonVisualShapeProperties = new LockedCanvas.NonVisualShapeProperties();
            shape.NonVisualShapeProperties.Append(new LockedCanvas.NonVisualDrawingProperties()
            {
                Id = 2U
                , Name = ""
            });
            shape.NonVisualShapeProperties.Append(new LockedCanvas.NonVisualShapeDrawingProperties());

            shape.ShapeProperties = new LockedCanvas.ShapeProperties();
            //<a:xfrm>
            LockedCanvas.Transform2D transform2D = new LockedCanvas.Transform2D();
            shape.ShapeProperties.Append(transform2D);
            // The incoming rotation angle is converted by AngleToOOFormat into the value that
            // a:xfrm rotation expects.
            transform2D.Rotation = AngleToOOFormat(rotationAngle);
            transform2D.Offset = new LockedCanvas.Offset() { X = 2057400L, Y = 5334000L };
            transform2D.Extents = new LockedCanvas.Extents() { Cx = Utils.SafeAbs(PixelsToEmus(width)), Cy = Utils.SafeAbs(PixelsToEmus(height)) };
            //</a:xfrm>

            LockedCanvas.PresetGeometry prstGeom = new LockedCanvas.PresetGeometry("<a:prstGeom prst=\"" + drawingObj.Attributes["dml-id"] + "\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><a:avLst /></a:prstGeom>");
            // The preset name is taken verbatim from "dml-id". For example, "rect" yields
            // prst="rect" with an empty adjust-value list. Index 1 puts it right after the xfrm at
            // index 0, so the fill and outline appended next follow it in the order xfrm,
            // prstGeom, fill, ln.
            shape.ShapeProperties.InsertAt(prstGeom, 1); //the elements have to be in a particular order as per the schema.

            // When no fill colour is given, the shape gets an explicit NoFill, so it is not
            // painted from the style's fill reference.
            if (null != fillColor)
            {
                shape.ShapeProperties.Append
                (
                    new LockedCanvas.SolidFill()
                    {
                        RgbColorModelHex = new LockedCanvas.RgbColorModelHex()
                        {
                            Val = fillColor
                        }
                    }
                );
            }
            else
            {
                shape.ShapeProperties.Append(new LockedCanvas.NoFill());
            }

            LockedCanvas.Outline outline = new LockedCanvas.Outline();
            shape.ShapeProperties.Append(outline);

            // The stroke colour works the same way: a missing colour becomes NoFill on the
            // outline, so no line is drawn.
            if (null != strokeColor)
            {
                outline.Append
                (
                    new LockedCanvas.SolidFill()
                    {
                        RgbColorModelHex = new LockedCanvas.RgbColorModelHex()
                        {
                            Val = strokeColor
                        }
                    }
                );
            }
            else
            {
                outline.Append(new LockedCanvas.NoFill());
            }

            // A missing stroke width defaults to one pixel converted to EMUs.
            if (strokeWidth != null)
            {
                outline.Width = PixelsToEmus(strokeWidth.Value);
            }
            else
            {
                outline.Width = PixelsToEmus(1.0);
            }


            //<a:style>
            shape.ShapeStyle = new LockedCanvas.ShapeStyle();
            //<a:lnRef idx="2">
            //  <a:schemeClr val="accent1">
            //      <a:shade val="50000" />
            //  </a:schemeClr>
            //</a:lnRef>
            LockedCanvas.SchemeColor schemeColor = new LockedCanvas.SchemeColor()
            {
                Val = LockedCanvas.SchemeColorValues.Accent1
            };
            // The line reference colour is accent1 darkened by this shade. Because fill and
            // outline are both set explicitly in the shape properties, these style references
            // serve only as theme defaults.
            schemeColor.Append(new LockedCanvas.Shade()
            {
                Val = 50000
            });
            // Line, fill and effect references all point at accent1, with indexes 2, 1 and 0
            // respectively. The font reference that follows uses the minor theme font in the
            // light-1 colour.
            shape.ShapeStyle.LineReference = new LockedCanvas.LineReference()
            {
                Index = 2U,
                SchemeColor = schemeColor
            };
            //<a:fillRef idx="1">
            //  <a:schemeClr val="accent1" />
            //</a:fillRef >
            shape.ShapeStyle.FillReference = new LockedCanvas.FillReference()
            {
                Index = 1U,
                SchemeColor = new LockedCanvas.SchemeColor()
                {
                    Val = LockedCanvas.SchemeColorValues.Accent1
                }
            };
            //<a:effectRef idx="0">
            //  <a:schemeClr val="accent1" />
            //</a:effectRef>
            shape.ShapeStyle.EffectReference = new LockedCanvas.EffectReference()
            {
                Index = 0U,
                SchemeColor = new LockedCanvas.SchemeColor()
                {
                    Val = LockedCanvas.SchemeColorValues.Accent1
                }
            };
            //<a:fontRef idx="minor">
            //  <a:schemeClr val="lt1" />
            //</a:fontRef>
            shape.ShapeStyle.FontReference = new LockedCanvas.FontReference()
            {
                Index = LockedCanvas.FontCollectionIndexValues.Minor,
                SchemeColor = new LockedCanvas.SchemeColor()
                {
                    Val = LockedCanvas.SchemeColorValues.Light1
                }
            };
            //</a:style>
        }
        #endregion
    }
}
