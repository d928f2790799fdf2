namespace RallaRen
{
	/// <summary>
	/// Unknown is first, so a default value means no recognised shape kind.
	/// </summary>
	internal enum ShapeType
	{
		Unknown,
		TextBox,
		WordArt,
		Picture,
		Table,
		TableCell
	}

	/// <summary>
	/// Horizontal is first, so it is the default flow.
	/// </summary>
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
