/*
 * Declares enums for text flow direction and vertical text alignment.
 */
namespace RallaRen
{
	internal enum TextFlowEnum
	{
		Horizontal,
		TopToBottom,
		BottomToTop
	}

	internal enum VerticalTextAlign
	{
		Top,
		Center,
		Bottom
	}
}
