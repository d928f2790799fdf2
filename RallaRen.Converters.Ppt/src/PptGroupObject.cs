/*
 * Turns one group record of a slide drawing into a tree of drawing objects and writes them out in
 * order. Parse first reads the group's own anchor and coordinate system. It then either hands the
 * whole group to a table converter, or walks the child records: it classifies each shape container
 * by its property list and builds the matching picture, OLE, text box, WordArt or shape object,
 * while nested group containers recurse into new instances. Every child gets this group as Parent
 * before its own Parse runs, so children can reach their ancestors while parsing. Write only
 * delegates to the children in list order, so Parse must run first.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace RallaRen
{
    internal class PptGroupObject : DrawingObject
    {

        /// <summary>
        /// Categories that GetShapeType can assign to a shape container; Parse builds a different
        /// converter for each of the five leaf kinds it handles.
        /// </summary>
        private enum ShapeType
        {
            TextBox,

            Shape,

            Picture,

            Table,

            WordArt,

            OleObject,

            Group,

            Unknown
        }

        /// <summary>
        /// Taken only from the group shape record, so it stays null when the group has none; unlike
        /// m_anchor it is never overridden by child or client anchors.
        /// </summary>
        private PptObjectAnchor m_coordinateSystem;
        private PptObjectAnchor m_anchor;
        /// <summary>
        /// Null until Parse runs; the DrawingObjects property hides that case from callers.
        /// </summary>
        private List<DrawingObject> drawingObjects;
        private GroupContainer m_groupContainer;

        public PptGroupObject(GroupContainer groupContainer)
        {
            m_groupContainer = groupContainer;
        }

        public List<DrawingObject> DrawingObjects
        {
            get
            {
                // Before Parse, callers get a fresh empty list on each call, so anything added to
                // it is lost.
                if (drawingObjects == null)
                {
                    return new List<DrawingObject>(1);
                }

                return drawingObjects;
            }
        }

        public override void Parse()
        {
            // The group's first shape container describes the group itself, and its anchor records
            // decide where the group sits.
            ShapeContainer shapeContainer = m_groupContainer.GetChild<ShapeContainer>();
            GroupShapeRecord groupRecord = shapeContainer.GetChild<GroupShapeRecord>();
            ChildAnchorRecord childAnchor = shapeContainer.GetChild<ChildAnchorRecord>();
            ClientAnchorRecord clientAnchor = shapeContainer.GetChild<ClientAnchorRecord>();

            // Later anchors override earlier ones: a client anchor beats a child anchor, which
            // beats the group record.
            if (groupRecord != null)
            {
                m_anchor = new PptObjectAnchor(groupRecord);
                m_coordinateSystem = new PptObjectAnchor(groupRecord);
            }

            if (childAnchor != null)
            {
                m_anchor = new PptObjectAnchor(childAnchor);
            }

            if (clientAnchor != null)
            {
                m_anchor = new PptObjectAnchor(clientAnchor);
            }

            // If the group's own container carries a non-zero table property, the whole group
            // becomes one table and its children are not walked individually.
            ShapeType type = GetShapeType(shapeContainer);

            if (type == ShapeType.Table)
            {
                PptTableObject tableConverter = new PptTableObject(m_groupContainer);
                // Parent is set before Parse so the child can look up ancestors such as the slide
                // or document while parsing.
                tableConverter.Parent = this;
                tableConverter.Parse();
                drawingObjects = new List<DrawingObject>(1);
                drawingObjects.Add(tableConverter);
            }
            else
            {
                // Capacity is the child record count, which is an upper bound because only shape
                // and group containers are added.
                drawingObjects = new List<DrawingObject>(m_groupContainer.Children.Count);
                // Children are visited in record order, which becomes drawing order and the basis
                // of the z-order that SlideDrawingConverter assigns. The group's own descriptor
                // container is also a child here; when it classifies as Group, Table or Unknown,
                // no case matches and it is skipped.
                foreach (Record record in m_groupContainer.Children)
                {
                    // The type comparison is exact, so records whose type is a subclass of these
                    // container types fall through both branches.
                    if (record.GetType().Equals(typeof(ShapeContainer)))
                    {
                        ShapeType shapeType = GetShapeType((ShapeContainer)record);

                        switch (shapeType)
                        {
                            case ShapeType.Picture:
                                {
                                    PptPictureObject picture = new PptPictureObject((ShapeContainer)record);
                                    picture.Parent = this;
                                    picture.Parse();
                                    drawingObjects.Add(picture);
                                    break;
                                }
                            case ShapeType.OleObject:
                                {
                                    PptOleObject picture = new PptOleObject((ShapeContainer)record);
                                    picture.Parent = this;
                                    picture.Parse();
                                    drawingObjects.Add(picture);
                                    break;
                                }
                            case ShapeType.TextBox:
                                {
                                    PptTextBoxObject textBoxConverter = new PptTextBoxObject((ShapeContainer)record, false);
                                    textBoxConverter.Parent = this;
                                    textBoxConverter.Parse();
                                    drawingObjects.Add(textBoxConverter);
                                    break;
                                }
                            case ShapeType.WordArt:
                                {
                                    PptWordArtObject wordArtConverter = new PptWordArtObject((ShapeContainer)record);
                                    wordArtConverter.Parent = this;
                                    wordArtConverter.Parse();
                                    drawingObjects.Add(wordArtConverter);
                                    break;
                                }
                            case ShapeType.Shape:
                                {
                                    PptShapeObject shapeConverter = new PptShapeObject((ShapeContainer)record, this);
                                    shapeConverter.Parent = this;
                                    shapeConverter.Parse();
                                    drawingObjects.Add(shapeConverter);
                                    break;
                                }
                        }
                    }
                    else if (record.GetType().Equals(typeof(GroupContainer)))
                    {
                        // Nested groups recurse, giving a tree whose depth follows the record
                        // nesting.
                        PptGroupObject converter = new PptGroupObject((GroupContainer)record);
                        converter.Parent = this;
                        converter.Parse();
                        drawingObjects.Add(converter);
                    }
                }
            }
        }

        public override void Write(XmlWriter xmlWriter)
        {
            // Requires Parse to have run, because this reads the field rather than the
            // DrawingObjects property.
            foreach (DrawingObject drawing in drawingObjects)
            {
                drawing.Write(xmlWriter);
            }
        }

        public override PptObjectAnchor Anchor
        {
            get { return m_anchor; }
            set { m_anchor = value; }
        }

        public PptObjectAnchor CoordinateSystem
        {
            get { return m_coordinateSystem; }
            set { m_coordinateSystem = value; }
        }

        /// <summary>
        /// Returns true on the first table property with a non-zero value across all property
        /// records; a zero value counts as no table.
        /// </summary>
        private bool ShapeIsTable(ShapeContainer shapeContainer)
        {
            List<ShapeProperties> propertyes = shapeContainer.GetChildren<ShapeProperties>();

            foreach (ShapeProperties prop in propertyes)
            {
                foreach (ShapeProperty property in prop.Properties)
                {
                    if (property.pid == ShapePropertyId.tableProperties)
                    {
                        if (property.op != 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The presence of a text id property alone marks a text box, whatever its value.
        /// </summary>
        private bool ShapeIsTextBox(ShapeContainer shapeContainer)
        {
            List<ShapeProperties> propertyes = shapeContainer.GetChildren<ShapeProperties>();

            foreach (ShapeProperties prop in propertyes)
            {
                foreach (ShapeProperty property in prop.Properties)
                {
                    if (property.pid == ShapePropertyId.lTxid)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The OLE flag only produces a debug log line here; the result depends solely on whether a
        /// picture blip property exists.
        /// </summary>
        private bool ShapeIsPicture(ShapeContainer shapeContainer)
        {
            Shape shape = shapeContainer.GetChild<Shape>();

            if (shape != null)
            {
                if (shape.ShapeIsOleObject == true)
                {
                    Logger.Debug("OLE object found");
                }
            }

            List<ShapeProperties> propertyes = shapeContainer.GetChildren<ShapeProperties>();

            foreach (ShapeProperties prop in propertyes)
            {
                foreach (ShapeProperty property in prop.Properties)
                {
                    if (property.pid == ShapePropertyId.pib)
                    {
                        return true;
                    } 
                }
            }

            return false;
        }

        /// <summary>
        /// A Unicode WordArt text property of any value marks WordArt.
        /// </summary>
        private bool ShapeIsWordArt(ShapeContainer shapeContainer)
        {
            List<ShapeProperties> propertyes = shapeContainer.GetChildren<ShapeProperties>();

            foreach (ShapeProperties prop in propertyes)
            {
                foreach (ShapeProperty property in prop.Properties)
                {
                    if (property.pid == ShapePropertyId.gtextUNICODE)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The first matching property in record order decides the type. For example, a container
        /// holding both a text id and a picture blip is a text box if the text id comes first, and
        /// a picture otherwise. A blip becomes OleObject when the shape record's OLE flag is set.
        /// Only when no property matches do the group flag or the Shape fallback apply.
        /// </summary>
        private ShapeType GetShapeType(ShapeContainer shapeContainer)
        {
            Shape shape = shapeContainer.GetChild<Shape>();

            List<ShapeProperties> propertyes = shapeContainer.GetChildren<ShapeProperties>();

            foreach (ShapeProperties prop in propertyes)
            {
                foreach (ShapeProperty property in prop.Properties)
                {
                    if (property.pid == ShapePropertyId.pib)
                    {
                        if (shape.ShapeIsOleObject == true)
                        {
                            return ShapeType.OleObject;
                        }
                        return ShapeType.Picture;
                    }

                    if (property.pid == ShapePropertyId.tableProperties)
                    {
                        // A zero table value is skipped, and the scan continues with later
                        // properties.
                        if (property.op != 0)
                        {
                            return ShapeType.Table;
                        }
                    }

                    if (property.pid == ShapePropertyId.lTxid)
                    {
                        return ShapeType.TextBox;
                    }

                    if (property.pid == ShapePropertyId.gtextUNICODE)
                    {
                        return ShapeType.WordArt;
                    }
                }
            }

            if (shape.ShapeIsGroup)
            {
                return ShapeType.Group;
            }

            return ShapeType.Shape;
        }
    }
}
