using System;
using System.Drawing;

namespace RallaRen
{
	/// <summary>
	/// Version of MS Office shape.
	/// </summary>
	public enum ShapeOfficeVersion
	{
		/// <summary>
		/// Microsoft Office 2007
		/// </summary>
		Version2007,

		/// <summary>
		/// Microsoft Office versions other then 2007.
		/// </summary>
		OtherThen2007,
	}

	/// <summary>
	/// Used for Office 2007 to extract data from Shapes
	/// </summary>
	public enum GuestType
	{
		/// <summary>
		/// Unknown is the default value 0, so an unset guest type reads as Unknown.
		/// </summary>
		Unknown,
		Word,
		Excel,
		PowerPoint
	}

	/// <summary>
	/// Used by Office 2007 to extract data from shape anchor
	/// </summary>
	public interface IShapeAnchor
	{
		float Left
		{
			get;
		}
		float Right
		{
			get;
		}
		float Top
		{
			get;
		}
		float Bottom
		{
			get;
		}
	}

	/// <summary>
	/// Used by office 2007 to extract shape color in its hexadecimal format
	/// </summary>
	public interface IShapeColor
	{
		/// <summary>
		/// Maps a stored colour value to a hexadecimal RGB string for the host.
		/// </summary>
		string GetShapeColor(uint colorValue);
	}

	/// <summary>
	/// Used in Office 2007 to extract data from host like ShapeAnchor, ShapeInfo and ShapeColor .. etc
	/// </summary>
	public interface IHostInfo
	{
		IShapeAnchor ShapeAnchor
		{
			get;
		}
		IShapeColor ShapeColor
		{
			get;
		}
	}

	/// <summary>
	/// Used by Office 2007 to extract the TextPath rectangluar info
	/// </summary>
	public  interface IShapeInfo
	{
		/// <summary>
		/// Null means the shape defines no text box rectangle.
		/// </summary>
		RectangleF? TextBoxRect
		{
			get;
		}
	}
}
