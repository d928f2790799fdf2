using System;
using System.Collections.Generic;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using D = DocumentFormat.OpenXml.Drawing;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;
using Drawing = DocumentFormat.OpenXml.Wordprocessing.Drawing;
using Anchor = DocumentFormat.OpenXml.Drawing.Wordprocessing.Anchor;

namespace RallaRen
{
	internal class OleObject
	{
		string m_objectId = string.Empty;
		string m_objectPath = string.Empty;
		Dictionary<string, InternalFileStream> m_streams;

		const long PIXEL_PER_INCH			= 96; //the number of pixels in one logical inch along the screen width               
		const long POINTS_PER_INCH			= 72; //Logical Inch Measurement
		const long EMU_PER_INCH				= 914400; //number of EMUs per inch
		const long EMU_PER_CM				= 36000; //number of EMUs per centimeter
		const long EMU_PER_PIXEL			= 9525;  //number of EMU’S per pixel
		const long EMU_PER_POINTS			= 12700; //number of EMU’S per point
		
		/// <summary>
		/// Instantiates new ole object from chpx and from compound file
		/// </summary>
		/// <param name="chpx"></param>
		/// <param name="reader"></param>
		public OleObject(CharacterPropertyExceptions chpx, CompoundFileReader reader)
		{
			m_objectId = GetOleEntryName(chpx);
			m_objectPath = "\\ObjectPool\\" + m_objectId + "\\";
			
			m_streams = new Dictionary<string, InternalFileStream>(10);
			string[] streamNames = reader.GetAllStreamPaths().ToArray();
			foreach (string streamName in streamNames)
			{
				if (streamName.StartsWith(m_objectPath))
				{
					m_streams.Add(streamName.Substring(streamName.LastIndexOf("\\") + 1), reader.RetrieveInternalFileStream(streamName));
				}
			}
		}


		/// <summary>
		/// Returns the Excel Chart from Workbook Stream
		/// </summary>
		/// <returns></returns>
		private OpenXmlElement ExtractChart()
		{
			//Extract the workbook stream
			Stream workbookStream = null;
			foreach (string key in m_streams.Keys)
				if (key.Contains("Workbook"))
					workbookStream = m_streams[key];

			//Extract the chart.
			OpenXmlElement drawing = null;
			if (workbookStream != null)
			{
				drawing = EmbeddedExcelChartConverter.ConvertToOpenXmlElement(workbookStream, true);
			}
			return drawing;
		}
		
		/// <summary>
		/// Convert the excel chart to wordprocessing chart with inline elements
		/// </summary>
		/// <param name="width">width of the chart in pixels</param>
		/// <param name="height">height of the chart in pixels</param>
		/// <returns></returns>
		public Drawing Convert(float width, float height)
		{
			Drawing wordprocessingDrawing = new Drawing();
			Inline inline = new Inline();

			//size of the drawing
			Extent extent = new Extent();
			extent.Cx = new Int64Value((long)(width * EMU_PER_PIXEL));
			extent.Cy = new Int64Value((long)(height * EMU_PER_PIXEL));
				
			// Define the reference of the chart.
			Graphic graphic1 = new Graphic();
			GraphicData graphicData1 = new GraphicData() { Uri = "http://schemas.openxmlformats.org/drawingml/2006/chart" };

			//excel chart object
			OpenXmlElement drawing = ExtractChart();			
			
			//Append the chart to the document
			graphicData1.Append(drawing);			
			graphic1.Append(graphicData1);			
			inline.Append(extent);			
			inline.Append(graphic1);
			wordprocessingDrawing.Append(inline);
			return wordprocessingDrawing;
		}


		public Drawing Convert(float width, float height, float x, float y)
		{
			Drawing wordprocessingDrawing = new Drawing();
			Anchor anchor = new Anchor();
			HorizontalPosition horizontalPosition1 = new HorizontalPosition() { PositionOffset = new PositionOffset() { Text = ((long)(x / 20 * EMU_PER_POINTS)).ToString() } };
			VerticalPosition verticalPosition1 = new VerticalPosition() { PositionOffset = new PositionOffset() { Text = ((long)(y / 20 * EMU_PER_POINTS)).ToString() } };
			anchor.Append(new SimplePosition() { X = 0L, Y = 0L });
			anchor.Append(horizontalPosition1);
			anchor.Append(verticalPosition1);

			//size of the drawing
			Extent extent = new Extent();
			extent.Cx = new Int64Value((long)(width / 20 * EMU_PER_POINTS));
			extent.Cy = new Int64Value((long)(height / 20 * EMU_PER_POINTS));
			
			// Define the reference of the chart.
			Graphic graphic1 = new Graphic();
			GraphicData graphicData1 = new GraphicData() { Uri = "http://schemas.openxmlformats.org/drawingml/2006/chart" };

			//excel chart object
			OpenXmlElement drawing = ExtractChart();

			//Append the chart to the document
			graphicData1.Append(drawing);
			graphic1.Append(graphicData1);
			anchor.Append(extent);
			anchor.Append(new WrapNone());
			anchor.Append(new DocProperties() { Id = 1U, Name = "Chart" });
			anchor.Append(graphic1);

			wordprocessingDrawing.Append(anchor);
			return wordprocessingDrawing;
		}


		/// <summary>
		/// Gets the String which points to Ole file
		/// </summary>
		/// <param name="chpx"></param>
		/// <returns></returns>
		private string GetOleEntryName(CharacterPropertyExceptions chpx)
		{
			string objectRef = null;
			foreach (SinglePropertyModifier sprm in chpx.m_grpprl)
				if (sprm.OpCode == SinglePropertyModifier.OperationCode.sprmCPicLocation)
				{
					objectRef += "_" + BitConverter.ToUInt32(sprm.Arguments, 0);
					break;
				}

			return objectRef;
		}
	}
}
