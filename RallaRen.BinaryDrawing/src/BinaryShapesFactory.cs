/*
 * Picks the BinaryShape subclass for a container from its shape record's Instance value, then has
 * that object extract its own properties using the factory's guest type. An unsupported type is
 * logged and returns null, and BinaryDrawingConverter.BuildShape handles that by keeping its
 * previous bounding box.
 */
using DocumentFormat.OpenXml;

namespace RallaRen
{
    /// <summary>
    /// Factory class to manufacture the object of class hierarchy of BinaryShape.
    /// </summary>
    class BinaryShapesFactory
    {
        private BinaryPresetShapesHandler m_binaryPresetShapesHandler;
        private GuestType m_guestType;

        public BinaryShapesFactory(GuestType guestType)
        {
            m_guestType = guestType;
            m_binaryPresetShapesHandler = new BinaryPresetShapesHandler();
        }

        /// <summary>
        /// Function to get BinaryShape object for a given shape container.
        /// </summary>
        /// <param name="shapeContainer"></param>
        /// <returns></returns>
        public BinaryShape GetBinaryShape(ShapeContainer shapeContainer, IHostInfo hostInfo)
        {
            Shape shapeRecord = shapeContainer.GetChild<Shape>();
            BinaryShape binaryShape = null;
            switch (shapeRecord.Instance)
            {
                // Instance 0 splits on the group flag: a group gets BinaryShapeGroup, and anything
                // else gets a custom shape.
                case 0:
                    if (shapeRecord.ShapeIsGroup == true)
                    {
                        binaryShape = new BinaryShapeGroup();
                    }
                    else
                    {
                        binaryShape = new BinaryCustomShape();
                    }
                    break;
                case 100:
                    if (shapeRecord.Instance == 100)
                    {
                        Logger.Debug("Clip art shape.May not be supported");
                    }
                    binaryShape = new BinaryCustomShape();
                    break;
                // Instance 202 maps straight to a preset rectangle with no extra data.
                case 202:
                    binaryShape = new BinaryPresetShape(ShapeTypes.Rectangle, null);
                    break;
                default:
                    // Any other instance is looked up in the preset handler, whose info is
                    // extracted again on every call before the lookup.
                    m_binaryPresetShapesHandler.ExtractPresetShapesInfo();
                    binaryShape = m_binaryPresetShapesHandler.GetShape((ShapeTypes)shapeRecord.Instance);
                    break;
            }
            if (binaryShape == null)
            {
                Logger.Debug("Unsupported shape!");
                return null;
            }
            // Extraction happens only for a shape that was created, after its type is fixed.
            binaryShape.ExtractProperties(shapeContainer, m_guestType, hostInfo);
            return binaryShape;
        }
    }
}
