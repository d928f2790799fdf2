using System;

namespace RallaRen {
	/// <summary>
	///	Represents a Segment. 
	/// </summary>
	internal class Segment {
		private SegmentType m_type;
		private int m_count;
		private int m_escapeCode;
		private int m_vertexCount;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="segmentInfo">The segment info usigned short</param>
		public Segment(System.UInt16 segmentInfo) {
			// The top three bits hold the segment type. Escape segments then split the remaining
			// bits into a 5-bit code and an 8-bit vertex count, while other segments use a 13-bit
			// count.
			this.m_type = (SegmentType)BitmaskParser.GetAsInt(segmentInfo, 0xE000);

			if (this.m_type == SegmentType.Escape) {
				this.m_escapeCode = BitmaskParser.GetAsInt(segmentInfo, 0x1F00);
				this.m_vertexCount = BitmaskParser.GetAsInt(segmentInfo, 0x00FF);
			}
			else {
				this.m_count = BitmaskParser.GetAsInt(segmentInfo, 0x1FFF);
			}
		}

		//Accessors

		/// <summary>
		/// A value specifying the type of the segment.
		/// </summary>
		public SegmentType Type { get { return this.m_type; } }

		/// <summary>
		/// A 13-bit unsigned integer that specifies how many vertices exist in this 
		/// segment. For a segment with segmentType equal to End or newPath, this 
		/// value MUST be 0.
		/// </summary>
		public int Count { get { return this.m_count; } }

		/// <summary>
		/// A value that specifies the type of escape segment. 
		/// </summary>
		public int EscapeCode { get { return this.m_escapeCode; } }

		/// <summary>
		/// An 8-bit unsigned integer that specifies how many vertices in Shape.pSegmentInfo 
		/// follow this segment for the Escape segment type.
		/// </summary>
		public int VertexCode { get { return this.m_vertexCount; } }
	}
}
