/*
 * Maps each Word 97 underline kind to its OpenXml UnderlineValues member. Kinds with no
 * counterpart (Hidden, DotNotUsed, None and any unlisted value) yield None.
 */
using DocumentFormat.OpenXml.Wordprocessing;

namespace RallaRen
{
	internal struct UnderlineTypeSwitch
	{
		internal UnderlineValues ToOpenXmlValue(UnderlineValuesWord97 underlineVal)
		{
			UnderlineValues val;
			switch (underlineVal)
			{
				case UnderlineValuesWord97.Single:
					val = UnderlineValues.Single;
					break;
				// The Word 97 Word kind maps to the plural Words member.
				case UnderlineValuesWord97.Word:
					val = UnderlineValues.Words;
					break;
				case UnderlineValuesWord97.Double:
					val = UnderlineValues.Double;
					break;
				case UnderlineValuesWord97.Dotted:
					val = UnderlineValues.Dotted;
					break;
				case UnderlineValuesWord97.Hidden:
					val = UnderlineValues.None;
					break;
				case UnderlineValuesWord97.Thick:
					val = UnderlineValues.Thick;
					break;
				case UnderlineValuesWord97.Dash:
					val = UnderlineValues.Dash;
					break;
				case UnderlineValuesWord97.DotNotUsed:
					val = UnderlineValues.None;
					break;
				case UnderlineValuesWord97.DotDash:
					val = UnderlineValues.DotDash;
					break;
				case UnderlineValuesWord97.DotDotDash:
					val = UnderlineValues.DotDotDash;
					break;
				case UnderlineValuesWord97.Wave:
					val = UnderlineValues.Wave;
					break;
				// The default branch catches byte values cast from the file that match no enum
				// member, so a defined value is always returned.
				case UnderlineValuesWord97.None:
				default:
					val = UnderlineValues.None;
					break;
			}
			return val;
		}
	}
}
