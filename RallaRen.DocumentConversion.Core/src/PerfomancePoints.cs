/*
 * Per-page measurements of a conversion: one struct for fixed-page output (sizes, resources,
 * drawings) and one for HTML output (sizes, resources, time, failure). CompoundPerformancePoint
 * groups lists of both for a single run.
 */
using System.Collections.Generic;

namespace RallaRen.DocumentConversion
{
	/// <summary>
	/// A mutable struct: reading it out of a list gives a copy, so a change must be written back to
	/// the list to stick.
	/// </summary>
	public struct FixedPagePerformancePoint
	{
		public string FileName
		{
			get;
			set;
		}

		public string Extention
		{
			get;
			set;
		}

		public int PageNumber
		{
			get;
			set;
		}

		public double FixedPageSize
		{
			get;
			set;
		}

		public double FixedPageCompressedSize
		{
			get;
			set;
		}

		public int FixedPageResourcesCount
		{
			get;
			set;
		}

		public double FixedPageResourcesSize
		{
			get;
			set;
		}

		public int FixedPageDrawingsCount
		{
			get;
			set;
		}
	}

	/// <summary>
	/// Also a struct, so the same copy rule applies when it is edited inside HtmlPoints.
	/// </summary>
	public struct HtmlPerformancePoint
	{
		public int PageNumber
		{
			get;
			set;
		}

		public double PageSize
		{
			get;
			set;
		}

		public double PageCompressedSize
		{
			get;
			set;
		}

		public int PageResourceCount
		{
			get;
			set;
		}

		public double PageResourceSize
		{
			get;
			set;
		}

		public double PageConversionTime
		{
			get;
			set;
		}

		public bool Failed
		{
			get;
			set;
		}
	}

	/// <summary>
	/// Both lists are created empty by the constructor, so callers can add points at once without a
	/// null check.
	/// </summary>
	public class CompoundPerformancePoint
	{
		public CompoundPerformancePoint()
		{
			HtmlPoints = new List<HtmlPerformancePoint>();

			FixedPagePoints = new List<FixedPagePerformancePoint>();
		}

		public List<HtmlPerformancePoint> HtmlPoints { get; set; }

		public List<FixedPagePerformancePoint> FixedPagePoints { get; set; }
	}
}
