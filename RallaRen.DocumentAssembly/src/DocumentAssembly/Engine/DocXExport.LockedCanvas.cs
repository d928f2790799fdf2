/*
 * Writes a drawing object into a Word document as a DrawingML locked canvas, with each path child
 * of the drawing becoming its own shape. BuildAnchorDrawing makes a floating wrapper placed by the
 * object's attributes, and BuildInlineDrawing makes an inline one. Both leave docPr as the
 * wrapper's last child, so BuildShapeInLockCanv can append the frame properties and the graphic
 * after it in schema order. BuildLockedCanvas makes the canvas that BuildShapeInLockCanv fills
 * with shapes. Every element that needs an id takes the next value of the shared m_DocPropId
 * counter. The m_GroupShape flag lives only for the length of one BuildShapeInLockCanv call.
 */
using System;
using System.Collections.Generic;
using RallaRen.DocumentAssembly.Engine.Objects;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.LockedCanvas;
using DocumentFormat.OpenXml.Drawing;
using System.Linq;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using Wordprocessing = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using Anchor = DocumentFormat.OpenXml.Drawing.Wordprocessing.Anchor;

namespace RallaRen.DocumentAssembly.Engine {
    internal partial class DocXExport : DocumentExportContext {

        /// <summary>
        /// Turns every PathObject child of drawingObj into a shape on lockedCanvas, then wraps the
        /// canvas in a graphic and appends it to posElem, which is the anchor or inline element.
        /// When fillColor is given, it replaces the path's own fill color for filled paths. x, y,
        /// cx and cy are passed unchanged to each shape and to the group transform.
        /// </summary>
        void BuildShapeInLockCanv(DrawingObject drawingObj, string fillColor, double x, double y, double cx, double cy, double rot, OpenXmlElement posElem, LockedCanvas lockedCanvas) {
            List<BaseObject> pathCollection = drawingObj.Children.FindAll(p => p is PathObject);
            // With two or more paths, the shapes are nested in one group shape so they move
            // together. A single path goes straight onto the canvas.
            if (pathCollection.Count > 1) {
                m_GroupShape = true;
            }
            GraphicData graphicData = new GraphicData() { Uri = "http://schemas.openxmlformats.org/drawingml/2006/lockedCanvas" };
            Graphic graphic = new Graphic() ;
            GroupShape groupShape = null;
            if (m_GroupShape) {
                groupShape = new GroupShape();
                NonVisualGroupShapeProperties nonVisualGroupShapeProperties1 = new NonVisualGroupShapeProperties() {
                    NonVisualDrawingProperties = new NonVisualDrawingProperties() { Id = (UInt32Value)m_DocPropId++, Name = "" },
                    NonVisualGroupShapeDrawingProperties = new NonVisualGroupShapeDrawingProperties() { GroupShapeLocks = new GroupShapeLocks() }
                };
                // The group gets the same offset and extents as the canvas, so shapes inside it
                // keep the coordinates they would have on the canvas directly.
                VisualGroupShapeProperties visualGroupShapeProperties1 = new VisualGroupShapeProperties() { TransformGroup = DocXTransformGroup(x, y, cx, cy)};
                groupShape.Append(nonVisualGroupShapeProperties1);
                groupShape.Append(visualGroupShapeProperties1);
                // The group is added to the canvas before it holds any shapes. The loop then
                // appends shapes into this same element.
                lockedCanvas.Append(groupShape);
            }

            foreach (var c in pathCollection) {
                PathObject po = c as PathObject;
                SubPathObject pathShape = po.Children.FirstOrDefault(p => p is SubPathObject) as SubPathObject;


                Shape shape = BuildShapeAddProperties(x, y, cx, cy, rot) as Shape;
                _ = new ShapeProperties();
                AddCustomGeometryToShape(shape.ShapeProperties, po);
                DocumentFormat.OpenXml.Drawing.Outline ln = new DocumentFormat.OpenXml.Drawing.Outline();
                StrokeObject strokeObj = po.Children.FirstOrDefault(p => p is StrokeObject) as StrokeObject;
                // Counts whether the outline has already received its fill child, so the catch
                // block does not add a second one.
                byte strokeOptionAppendOnce = 0;
                try {
                    if (strokeObj != null) {
                        bool strokeTurnedOff = false;
                        // Only the exact string "False" turns the stroke off. A missing attribute,
                        // or any other value, keeps the stroke.
                        if (strokeObj.Attributes.ContainsKey("is-stroked") && strokeObj.Attributes["is-stroked"].Equals("False")) {
                            strokeTurnedOff = true;
                        }

                        if (strokeTurnedOff == false) {
                            ColorObject colorObj = strokeObj.Children.FirstOrDefault(p => p is ColorObject) as ColorObject;
                            WeightObject weightObj = strokeObj.Children.FirstOrDefault(p => p is WeightObject) as WeightObject;
                            // A color is used only when it is six hex digits, for example
                            // "FF0000". Any other length gives the outline no fill.
                            if (colorObj != null && colorObj.hexRGBcolor.Length == 6) {
                                if (colorObj != null) {
                                    ln.Append(new SolidFill() {
                                        RgbColorModelHex = new RgbColorModelHex() { Val = (HexBinaryValue)colorObj.hexRGBcolor }
                                    });
                                } else {
                                    ln.Append(new NoFill());
                                }
                            } else {
                                ln.Append(new NoFill());
                            }
                            // The counter is raised right after the outline fill is appended. This
                            // happens before the width is parsed, so a failing parse below leaves
                            // exactly one fill on the outline.
                            strokeOptionAppendOnce++;
                            if (weightObj != null) {
                                // The weight is parsed as a double and truncated to whole pixels
                                // before conversion, so "2.7" becomes a 2-pixel line.
                                ln.Width = (Int32Value)PixelsToEmus((int)(double.Parse(weightObj.Attributes["val"])));
                            } else {
                                ln.Width = (Int32Value)PixelsToEmus(1.0);
                            }
                        }
                    } else {
                        ln.Append(new NoFill());
                    }

                    // The shape gets a fill child only when the sub-path says "True". Otherwise
                    // the shape properties carry no fill element.
                    if (pathShape.Attributes.ContainsKey("is-filled") && pathShape.Attributes["is-filled"].Equals("True")) {
                        if (fillColor == null) {
                            FillObject fillObj = po.Children.FirstOrDefault(p => p is FillObject) as FillObject;
                            if (fillObj != null) {
                                ColorObject colorObj = fillObj.Children.FirstOrDefault(p => p is ColorObject) as ColorObject;
                                if (colorObj.hexRGBcolor.Length == 6) {
                                    shape.ShapeProperties.Append(new SolidFill() {
                                        RgbColorModelHex = new RgbColorModelHex() { Val = (HexBinaryValue)colorObj.hexRGBcolor }
                                    });
                                } else {
                                    shape.ShapeProperties.Append(new NoFill());
                                }
                            } else {
                                shape.ShapeProperties.Append(new NoFill());
                            }
                        } else {
                            shape.ShapeProperties.Append(new SolidFill() {
                                RgbColorModelHex = new RgbColorModelHex() { Val = (HexBinaryValue)fillColor }
                            });
                        }
                    }
                } catch {
                    if (strokeOptionAppendOnce < 1) {
                        ln.Append(new NoFill());
                    }

                    shape.ShapeProperties.Append(new NoFill());
                }
                // The outline is appended after the fill because the shape-properties schema puts
                // ln after the fill choice.
                shape.ShapeProperties.Append(ln);
                AddShapeStyleAndTextToShape(drawingObj, shape);
                if (m_GroupShape) {
                    groupShape.Append(shape);
                } else {
                    lockedCanvas.Append(shape);
                }
            }
            graphicData.Append(lockedCanvas);
            graphic.Append(graphicData);
            Wordprocessing.NonVisualGraphicFrameDrawingProperties nonVisGraphicFrameDP = new Wordprocessing.NonVisualGraphicFrameDrawingProperties();
            posElem.Append(nonVisGraphicFrameDP);
            posElem.Append(graphic);
            // Clearing the flag here keeps a grouping decision from carrying over into the next
            // drawing exported.
            m_GroupShape = false;
        }

        

        /// <summary>
        /// x and y are in pixels; the callers pass the canvas size cx and cy in EMUs already. The
        /// child space is the group's own, so the shapes keep their offsets.
        /// </summary>
        TransformGroup DocXTransformGroup (double x, double y, double cx, double cy) {
            // Offset equals child offset and extents equal child extents, so child units map one
            // to one. For example, cx = 914400 gives both ext and chExt 914400, a scale of 1.
            Offset offset1 = new Offset();
            offset1.X = (long)PixelsToEmus(x);
            offset1.Y = (long)PixelsToEmus(y);
            Extents extents1 = new Extents() { Cx = (long)cx, Cy = (long)cy };
            ChildOffset childOffset1 = new ChildOffset() { X = offset1.X, Y = offset1.Y };
            ChildExtents childExtents1 = new ChildExtents() { Cx = (long)cx, Cy = (long)cy };

            return new TransformGroup() { Offset = offset1, Extents = extents1, ChildOffset = childOffset1, ChildExtents = childExtents1 };
        }

        /// <summary>
        /// Builds a floating Word drawing of size cx by cy. The position comes from x and y
        /// together with the optional h/v relative-to and align attributes, each passed on as null
        /// when absent. z becomes the relative height used for stacking.
        /// </summary>
        void BuildAnchorDrawing(DrawingObject drawingObj, int cx, int cy, int x, int y, int z,  out Drawing drw, out Anchor anchor) {

            string hRelativeTo = null;
            if (drawingObj.Attributes.ContainsKey("h-relative-to")) {
                hRelativeTo = drawingObj.Attributes["h-relative-to"];
            }
            string vRelativeTo = null;
            if (drawingObj.Attributes.ContainsKey("v-relative-to")) {
                vRelativeTo = drawingObj.Attributes["v-relative-to"];
            }
            string hAlign = null;
            if (drawingObj.Attributes.ContainsKey("h-align")) {
                hAlign = drawingObj.Attributes["h-align"];
            }
            string vAlign = null;
            if (drawingObj.Attributes.ContainsKey("v-align")) {
                vAlign = drawingObj.Attributes["v-align"];
            }


            drw = new Drawing();

            // SimplePos is false, so Word places the drawing by the horizontal and vertical
            // position elements. The zero simplePos values are only there because the element is
            // required.
            anchor = new Anchor() {
                Extent = new Extent() { Cx = cx, Cy = cy },
                EffectExtent = new EffectExtent() { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                SimplePosition = new SimplePosition() { X = 0L, Y = 0L },
                SimplePos = false,
                VerticalPosition = GetVerticalPosition(y, vRelativeTo, vAlign),
                HorizontalPosition = GetHorizontalPosition(x, hRelativeTo, hAlign),
                DistanceFromTop = 0U,
                DistanceFromBottom = 0U,
                DistanceFromLeft = 0U,
                DistanceFromRight = 0U,
                RelativeHeight = (uint)z,
                BehindDoc = true,
                Locked = false,
                LayoutInCell = true,
                AllowOverlap = true
            };


            // The wrap element is appended before docPr because the anchor schema requires wrap to
            // come first.
            AppendWrap(drawingObj, anchor);
            
            DocProperties docProperties = new DocProperties() { Id = m_DocPropId++, Name = "" };
            anchor.Append(docProperties);
            drw.Append(anchor);
        }

        /// <summary>
        /// Builds an inline Word drawing whose extent is cx by cy and whose effect extent comes
        /// from the four edge values. Its docPr is left as the last child so the graphic can
        /// follow.
        /// </summary>
        void BuildInlineDrawing(double cx, double cy, Int64Value leftEdge, Int64Value topEdge, Int64Value rightEdge, Int64Value bottomEdge, out Drawing drw, out Inline inline) {
            drw = new Drawing();
            inline = new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline() { Extent = new Extent() { Cx = (Int64Value)cx, Cy = (Int64Value)cy } };
            EffectExtent effectExtent1 = new EffectExtent() { LeftEdge = leftEdge, TopEdge = topEdge, RightEdge = rightEdge, BottomEdge = bottomEdge };
            inline.Append(effectExtent1);
            DocProperties docProperties = new DocProperties() { Id = m_DocPropId++, Name = "" };

            inline.Append(docProperties);
            drw.Append(inline);
        }

        /// <summary>
        /// Returns a canvas holding only its non-visual and group properties. Its transform is the
        /// same one BuildShapeInLockCanv gives a path group, and the shapes are appended later by
        /// that method.
        /// </summary>
        LockedCanvas BuildLockedCanvas(double x, double y, double cx, double cy) {
            NonVisualDrawingProperties nonVisualDrawingProperties2 = new NonVisualDrawingProperties() { Id = m_DocPropId++, Name = "" };
            NonVisualGroupShapeDrawingProperties nonVisualGroupShapeDrawingProperties1 = new NonVisualGroupShapeDrawingProperties();
            NonVisualGroupShapeProperties nonVisualGroupShapeProperties = new NonVisualGroupShapeProperties() { NonVisualDrawingProperties = nonVisualDrawingProperties2, NonVisualGroupShapeDrawingProperties = nonVisualGroupShapeDrawingProperties1 };
            TransformGroup visualGroupShapeProperties1 = DocXTransformGroup(x, y, cx, cy);
            VisualGroupShapeProperties visualGroupShapeProperties = new VisualGroupShapeProperties() { TransformGroup = visualGroupShapeProperties1};
            LockedCanvas lockedCanvas = new LockedCanvas();
            lockedCanvas.Append(nonVisualGroupShapeProperties);
            lockedCanvas.Append(visualGroupShapeProperties);
            return lockedCanvas;
        }

        /// <summary>
        /// Gives the shape a style from BuildStyle and a text shape whose body is filled from
        /// drawingObj by AddText. The same drawing's text is added to every path shape built from
        /// it.
        /// </summary>
        internal void AddShapeStyleAndTextToShape(DrawingObject drawingObj, Shape sp) {
            ShapeStyle shapeStyle1 = BuildStyle();

            TextShape textShape1 = new TextShape();
            sp.Append(textShape1);
            sp.Append(shapeStyle1);

            TextBody textBody1 = new TextBody();
            AddText(drawingObj, textBody1);

            textShape1.Append(textBody1);
            // UseShapeRectangle follows the body, as the text-shape schema requires, and lays the
            // text out in the shape's own rectangle.
            textShape1.Append(new UseShapeRectangle());
        }

    /// <summary>
    /// Adds nothing to the shape. In this file, shape geometry comes only from
    /// AddCustomGeometryToShape in BuildShapeInLockCanv.
    /// </summary>
    internal override void AddPresetGeometryToShape(DrawingObject drawingObj, DocumentFormat.OpenXml.OpenXmlCompositeElement bsp) {
            }
    }
}
