using System.Collections;

namespace RallaRen
{
	/// <summary>
	/// Grpff (group) consists of a grpff and a single spa. A spa (shape positional
	/// attributes) consists of attributes that position the shape within the document
	/// </summary>
	internal class FileShapeAddress : PlexElement
	{
		public int m_spid;

		/// <summary>
		/// The amount of twips between the right (x) or top (y) edge of the page
		/// and the left (x) or top (y) edge of the shape.
		/// </summary>
		public int m_xaLeft;

		/// <summary>
		/// The amount of twips between the right (x) or top (y) edge of the page
		/// and the left (x) or top (y) edge of the shape.
		/// </summary>
		public int m_yaTop;

		/// <summary>
		/// The amount of twips between the right (x) or top (y) edge of the page
		/// and the right (x) or bottom (y) edge of the shape.
		/// </summary>
		public int m_xaRight;

		/// <summary>
		/// The amount of twips between the right (x) or top (y) edge of the page
		/// and the right (x) or bottom (y) edge of the shape.
		/// </summary>
		public int m_yaBottom;

		/// <summary>
		/// If set to 1, the shape is a header shape. Otherwise, it is a normal shape.
		/// </summary>
		public bool m_fHdr;

		/// <summary>
		/// Defines the edge from which the x-specification is taken.
		/// </summary>
		public AnchorType m_bx;

		/// <summary>
		/// Defines the edge from which the y-specification is taken.
		/// </summary>
		public AnchorType m_by;

		/// <summary>
		/// Specifies how wrapping is done around the shape.
		/// </summary>
		public ushort m_wr;

		/// <summary>
		/// defines the wrap side:
		/// </summary>
		public ushort m_wrk;
		
		/// <summary>
		/// This attribute is not applicable to shapes, only autoshapes.
		/// </summary>
		public bool m_fRcaSimple;

		/// <summary>
		/// MUST be set to 0. MUST be ignored.
		/// </summary>
		public bool m_fBelowText;

		/// <summary>
		/// Specifies the anchor lock status of the shape.
		/// </summary>
		public bool m_fAnchorLock;

		/// <summary>
		/// This MUST be set to 0 except when this shape also contains text:
		/// then this MUST be set to the global id of the textbox that links
		/// to this shape.
		/// </summary>
		public int m_cTxbx;

		/// <summary>
		/// Determines if bit is set
		/// </summary>
		private static bool HasBitSet(int intNumber, int bitMask)
		{			
			return ((intNumber & bitMask) == bitMask);
		}

		/// <summary>
		/// Applies mask to int
		/// </summary>
		/// <param name="intNumber"></param>
		/// <param name="mask"></param>
		/// <returns></returns>
		private static int ApplyMaskToInt(int intNumber, int mask)
		{
			int result = intNumber & mask;
			foreach (bool bits in new BitArray(new int[] { mask }))
			{
				if (bits)
				{
					break;
				}
				else
				{
					result = result >> 1;
				}
			}
			return result;
		}

		/// <summary>
		/// Constructor for the FileShapeAddress class
		/// </summary>
		/// <param name="reader"></param>
		public FileShapeAddress(InternalFileReader reader)
		{
			m_spid = reader.ReadInt32();
			m_xaLeft = reader.ReadInt32();
			m_yaTop = reader.ReadInt32();
			m_xaRight = reader.ReadInt32();
			m_yaBottom = reader.ReadInt32();
			ushort flags = reader.ReadUInt16();
			m_fHdr = HasBitSet(flags, 1);
			m_bx = (AnchorType)ApplyMaskToInt(flags, 6);
			m_by = (AnchorType)ApplyMaskToInt(flags, 24);
			m_wr = (ushort)ApplyMaskToInt(flags, 480);
			m_wrk = (ushort)ApplyMaskToInt(flags, 7680);
			m_fRcaSimple = HasBitSet(flags, 8192);
			m_fBelowText = HasBitSet(flags, 16384);
			m_fAnchorLock = HasBitSet(flags, 32768);
			m_cTxbx = reader.ReadInt32();
		}

		public enum AnchorType
		{
			margin = 0,
			page = 1,
			text = 2
		}

	}
}
