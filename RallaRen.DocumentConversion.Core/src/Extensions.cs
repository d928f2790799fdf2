using System;

namespace RallaRen.DocumentConversion
{
	public static class Extensions
	{
		/// <summary>
		/// Converts by member name, so both enums must keep matching names; NearestNeighbor, which
		/// the configuration enum lacks, maps to its lowest quality, Low.
		/// </summary>
		public static InterpolationMode ToConfigurationType(this System.Drawing.Drawing2D.InterpolationMode value)
		{
			string name = Enum.GetName(typeof (System.Drawing.Drawing2D.InterpolationMode), value);
			// Values with no named member map to Invalid instead of throwing.
			if (string.IsNullOrEmpty(name))
			{
				return InterpolationMode.Invalid;
			}
			if (value == System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor)
			{
				return InterpolationMode.Low;
			}
			return (InterpolationMode)Enum.Parse(typeof(InterpolationMode), name);
		}

		public static System.Drawing.Drawing2D.InterpolationMode ToModelType(this InterpolationMode value)
		{
			var name = Enum.GetName(typeof(InterpolationMode), value);
			if (string.IsNullOrEmpty(name))
			{
				return System.Drawing.Drawing2D.InterpolationMode.Invalid;
			}
			return (System.Drawing.Drawing2D.InterpolationMode)Enum.Parse(typeof(System.Drawing.Drawing2D.InterpolationMode), name);
		}
	}
}
