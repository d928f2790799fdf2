using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;


namespace RallaRen
{
	/// <summary>
	/// This wrapper class implements the functionality to help the conversion of a DrawingML
	/// free-form shape into a XML storage format.
	/// It holds the sub-paths that make up the path of the shape.
	/// This class also uses the DrawingMLShape to get the inherited drawing information from DML.
	/// </summary>
	internal class FreeFormPath : DrawingMLShape
	{
		/// <summary>
		/// The list of paths contained in this custom-geometry shape
		/// </summary>
		private List<FreeFormSubPath> m_subPaths;
		/// <summary>
		/// A boolean value indicating if an entire shape is filled
		/// </summary>
		private bool m_isFilled;

		/// <summary>
		/// Creates an empty path with the given fill, stroke and maximum size settings
		/// </summary>
		public FreeFormPath(PathFillModeValues _fillMode, bool _isStroked, long _maxWidth, long _maxHeight)
		{
			m_fillType = _fillMode;
			m_isStroked = _isStroked;
			m_maxWidth = _maxWidth;
			m_maxHeight = _maxHeight;
			m_subPaths = new List<FreeFormSubPath>();
			// The shape starts filled; the IsFilled setter can turn it off before Draw.
			m_isFilled = true;

			InitDefaultColors();

		}

		/// <summary>
		/// Adds the new subpath to the current shape list of subpaths.
		/// </summary>
		private void AddSubPath(FreeFormSubPath _subPath)
		{
			m_subPaths.Add(_subPath);
		}

		/// <summary>
		/// Entry point to add elements after this path has been created
		/// </summary>
		/// <param name="pathLine">The element to be inserted</param>
		public void AddElement(FreeFormElement pathLine)
		{
			// This is an exact type test, so only a FreeFormMoveTo starts a new subpath.
			if (pathLine.GetType() == typeof(FreeFormMoveTo))
			{
				if (m_subPaths.Count != 0)
				{
					// Before a new subpath starts, the previous one gets the chance to mark itself
					// closed.
					m_subPaths.Last().TestAndSetClosed();
				}
				m_subPaths.Add(new FreeFormSubPath());
			}
			// If the first element added is not a move-to, the list is empty and Last throws
			// InvalidOperationException.
			m_subPaths.Last().AddElement(pathLine);
		}

		/// <summary>
		/// The free-form shape may contain multiple paths, this marks the current subpath as closed.
		/// </summary>
		public void SetClosedSubPath()
		{
			// A close that arrives before any move-to is ignored.
			if (m_subPaths.Count != 0)
			{
				m_subPaths.Last().ClosedPath = true;
			}
		}
		/// <summary>
		/// Draws each of the paths contained in the subpath list.
		/// </summary>
		public override void Draw(XmlWriter pen, bool leaveSpace)
		{
			foreach (FreeFormSubPath subPath in m_subPaths)
			{
				// The path-level fill flag overwrites each subpath's flag every time Draw runs.
				subPath.IsFilled = this.m_isFilled;
				subPath.Draw(pen);
			}	
		}

		/// <summary>
		/// Adjust the coordinates of this path.
		/// This means to perform a scaling between the real maximum width and the adjustWidth that was found in the xfrm of the shape.
		/// </summary>
		/// <param name="adjX">Adjusted maximum width found in xfrm element of the shape</param>
		/// <param name="adjY">Adjusted maximum height found in xfrm element of the shape</param>
		public void AdjustCoordinates(long adjX, long adjY)
		{
			// Example: adjX 200 with m_maxWidth 100 gives a scale of 2. A zero maximum gives a
			// float division by zero (infinity or NaN), not an exception.
			this.m_scaleFactorX = (float)adjX / (float)m_maxWidth;
			this.m_scaleFactorY = (float)adjY / (float)m_maxHeight;
			// The centre is half the adjusted size, in pixels.
			m_centerX = DrawingUtil.EMUToPixel(adjX) / 2.0f;
			m_centerY = DrawingUtil.EMUToPixel(adjY) / 2.0f;


			foreach (FreeFormSubPath subPath in m_subPaths)
			{
				// Only subpaths already added get the scale. Subpaths added later keep scale 1.
				subPath.IsScaled = true;
				subPath.ScaleX = this.m_scaleFactorX;
				subPath.ScaleY = this.m_scaleFactorY;
			}
		}

		public override void ExtractShapeInformation(OpenXmlElement shape)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Accesses isFilled flag
		/// </summary>
		public bool IsFilled
		{
			set
			{
				this.m_isFilled = value;
			}
		}

	}
}
