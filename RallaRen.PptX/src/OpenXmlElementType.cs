/*
 * Element categories; GetElementType maps exact types here, everything else to Unknown.
 */
namespace RallaRen
{
	enum OpenXmlElementType
	{
		Slide,
		Shape,
		Picture,
		GroupShape, 
		GraphicFrame,
		Table,
		TableRow,
		TableCell,
		Paragraph,
		Run,
		LineBreak,
		Field,
		PresentationTextBody,
		DrawingTextBody,
		ConnectionShape,
		OleObject,
		Unknown
	}
}
