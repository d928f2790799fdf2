/*
 * Turns table cells, table grids, grid columns and containers from the document model into
 * WordprocessingML elements. Each Write call appends its new element to the given parent and
 * returns the element that later children should be written into. EndTableCell and EndTable close
 * a cell or a table by adding an empty paragraph. Cell attributes such as spans, borders and fill
 * become cell properties.
 */
using System;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using RallaRen.DocumentAssembly.Engine.Objects;
using System.Windows.Media;
using System.Windows;
using DocumentFormat.OpenXml.Packaging;
using System.Drawing;

namespace RallaRen.DocumentAssembly.Engine
{
	internal partial class DocXExport : DocumentExportContext
	{
		/// <summary>
		/// The properties go in a fixed order: grid span, vertical merge, borders, then shading.
		/// This matches the element order in the WordprocessingML schema for cell properties.
		/// </summary>
		internal override OpenXmlElement Write(TableCellObject tableCellObj, OpenXmlElement parent)
		{
			var wTC = new TableCell();
			parent.Append(wTC);

			var wTCP = new TableCellProperties();
			wTC.Append(wTCP);
			var wTBdr = new TableCellBorders();

			if (tableCellObj.Attributes.ContainsKey("columnspan"))
			{	
				var gridSpan = new GridSpan();
				// For example, a columnspan of "3" makes the cell cover three grid columns. A
				// value that is not a number makes Convert.ToInt32 throw.
				gridSpan.Val = Convert.ToInt32(tableCellObj.Attributes["columnspan"]);
				wTCP.Append(gridSpan);
			}

			if (tableCellObj.Attributes.ContainsKey("rowspan"))
			{
				var vMerge = new VerticalMerge();
				// A VerticalMerge with no Val continues the merge from the cell above. So a
				// rowspan of "empty" marks a covered cell, and any other value starts a new merged
				// group.
				if (tableCellObj.Attributes["rowspan"] != "empty")
					vMerge.Val = MergedCellValues.Restart;
				wTCP.Append(vMerge);
			}
			// The borders element is appended even when it stays empty. The loop below fills it in
			// after it is already attached.
			wTCP.Append(wTBdr);

			// A key is matched against each side name separately, so one key can set more than one
			// side. Several keys for the same side just set it again with the same values.
			foreach (string attrKey in tableCellObj.Attributes.Keys)
			{
				if (attrKey.StartsWith("border"))
				{
					if (attrKey.Contains("bottom"))
					{
						// Every side uses the first key that contains "color", and a key that
						// contains "width" must also exist, or the border is not set.
						if (tableCellObj.Attributes.Keys.FirstOrDefault(a => a.Contains("color")) != null && tableCellObj.Attributes.Keys.FirstOrDefault(a => a.Contains("width")) != null)
						{
							var borderColor = tableCellObj.Attributes[tableCellObj.Attributes.Keys.FirstOrDefault(a => a.Contains("color"))];
							var size = tableCellObj.Attributes[tableCellObj.Attributes.Keys.FirstOrDefault(a => a.Contains("width"))];
							// For example, a width of "1.6" rounds to 2 and gives 8. Border Size
							// is counted in eighths of a point. Math.Round rounds halves to even,
							// so "2.5" becomes 2 and gives 8. A width that is not a number makes
							// double.Parse throw.
							int ssize = 4 * (int)Math.Round(double.Parse(size));

							wTBdr.BottomBorder = new BottomBorder()
							{
								Color = borderColor,
								Size = new UInt32Value((uint)ssize),
								Val = new EnumValue<BorderValues>(BorderValues.Single),
								Space = new UInt32Value(0U),
							};
						}
					}
					if (attrKey.Contains("top"))
					{
						if (tableCellObj.Attributes.Keys.FirstOrDefault(a => a.Contains("color")) != null && tableCellObj.Attributes.Keys.FirstOrDefault(a => a.Contains("width")) != null)
						{
							var borderColor = tableCellObj.Attributes[tableCellObj.Attributes.Keys.FirstOrDefault(a => a.Contains("color"))];
							var size = tableCellObj.Attributes[tableCellObj.Attributes.Keys.FirstOrDefault(a => a.Contains("width"))];
							int ssize = 4 * (int)Math.Round(double.Parse(size));

							wTBdr.TopBorder = new TopBorder()
							{
								Color = borderColor,
								Size = new UInt32Value((uint)ssize),
								Val = new EnumValue<BorderValues>(BorderValues.Single),
								Space = new UInt32Value(0U),
							};
						}
					}
					if (attrKey.Contains("left"))
					{
						if (tableCellObj.Attributes.Keys.FirstOrDefault(a => a.Contains("color")) != null && tableCellObj.Attributes.Keys.FirstOrDefault(a => a.Contains("width")) != null)
						{
							var borderColor = tableCellObj.Attributes[tableCellObj.Attributes.Keys.FirstOrDefault(a => a.Contains("color"))];
							var size = tableCellObj.Attributes[tableCellObj.Attributes.Keys.FirstOrDefault(a => a.Contains("width"))];
							int ssize = 4 * (int)Math.Round(double.Parse(size));

							wTBdr.LeftBorder = new LeftBorder()
							{
								Color = borderColor,
								Size = new UInt32Value((uint)ssize),
								Val = new EnumValue<BorderValues>(BorderValues.Single),
								Space = new UInt32Value(0U),
							};
						}
					}
					if (attrKey.Contains("right"))
					{
						if (tableCellObj.Attributes.Keys.FirstOrDefault(a => a.Contains("color")) != null && tableCellObj.Attributes.Keys.FirstOrDefault(a => a.Contains("width")) != null)
						{
							var borderColor = tableCellObj.Attributes[tableCellObj.Attributes.Keys.FirstOrDefault(a => a.Contains("color"))];
							var size = tableCellObj.Attributes[tableCellObj.Attributes.Keys.FirstOrDefault(a => a.Contains("width"))];
							int ssize = 4 * (int)Math.Round(double.Parse(size));

							wTBdr.RightBorder = new RightBorder()
							{
								Color = borderColor,
								Size = new UInt32Value((uint)ssize),
								Val = new EnumValue<BorderValues>(BorderValues.Single),
								Space = new UInt32Value(0U),
							};
						}
					}
				}
			}

			if (tableCellObj.Attributes.ContainsKey("fill"))
			{
				Shading shading = null;
				System.Drawing.Color color = System.Drawing.Color.White;

				// The color is converted to an RGB hex string, so any color text that ColorHelper
				// accepts ends up in one form.
				color = ColorHelper.ParseColorString(tableCellObj.Attributes["fill"]);
				shading = new Shading()
				{
					Fill = ColorHelper.GetGuaranteedRGBHexColorString(color)
				};

				shading.Val = new EnumValue<ShadingPatternValues>();
				// A Clear pattern makes the cell show only the Fill color, with no pattern over
				// it.
				shading.Val.Value = ShadingPatternValues.Clear;

				wTCP.Append(shading);
			}

			return wTC;
		}

		internal override void EndTableCell(OpenXmlElement tc)
		{
			// A cell must contain at least one paragraph. This empty paragraph also closes the
			// cell's content.
			Paragraph newPara = new Paragraph();
			tc.Append(newPara);
		}

		internal override void EndTable(OpenXmlElement table)
		{
			Paragraph encapsPara = new Paragraph();
			// The paragraph is added to the table's parent right after the table, so the table is
			// never the last element there. The table must already be attached to a parent.
			table.Parent.Append(encapsPara);
		}


		internal override OpenXmlElement Write(TableGridObject tableGridObj, OpenXmlElement parent)
		{
			var tableGrid = new TableGrid();
			parent.Append(tableGrid);

			return tableGrid;
		}
		internal override OpenXmlElement Write(TableGridColObject tableGridColObj, OpenXmlElement parent)
		{
			var gridRow = new GridColumn();
			// Each column gets the same width of 20, measured in twentieths of a point.
			gridRow.Width = "20";
			parent.Append(gridRow);

			return gridRow;
		}

		internal override OpenXmlElement Write(ContainerObject container, OpenXmlElement parent)
		{

			// A container only changes the target when it is written inside a paragraph that has
			// its own parent. Otherwise its children are written into the same parent.
			if (!(parent is Paragraph))
			{
				return parent;
			}
			var grandparent = parent.Parent;
			if (grandparent == null)
			{
				return parent;
			}
			if ((object)parent.LastChild == (object)container && (object)parent.LastChild == (object)container)
			{
				grandparent.RemoveChild(parent);
			}
			// Children are written beside the paragraph, not inside it, because the grandparent is
			// returned.
			return grandparent;
		}
	}
}
