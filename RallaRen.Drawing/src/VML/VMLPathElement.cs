/*
 * Path elements appended to decoded subpaths: an abstract base holding a type and begin and end
 * points, and a line that sets only its type and end point.
 */
using System;
using System.Drawing;


namespace RallaRen.VML
{
	abstract class VMLPathElement
	{
		public VMLLineType Type { get; set; }
		public PointF BeginPoint { get; set; }
		public PointF EndPoint { get; set; }
		public VMLPathElement ()
		{
			
		}
	}
	
	class VMLPathLine:VMLPathElement
	{
		public VMLPathLine(VMLLineType type, PointF end)
		{
			this.EndPoint = end;
			this.Type = type;
		}
	}
}
