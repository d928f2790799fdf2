/*
 * Builds a small chart workbook as raw bytes in memory, passes it to EmbeddedExcelChartConverter
 * and checks the returned ChartSpace for the bar direction, the series name, its range formula,
 * its cached values and the title. Rec frames each record and Cat packs mixed values into a record
 * body.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Drawing.Charts;
using RallaRen;
using Xunit;

namespace BinaryFormats.Tests
{
    public class ChartTests
    {
        /// <summary>
        /// Frames a record as a two-byte id, a two-byte body length and the body, so Rec(0x000A)
        /// with no body gives four bytes.
        /// </summary>
        static byte[] Rec(ushort id, params byte[] body)
        {
            return BitConverter.GetBytes(id).Concat(BitConverter.GetBytes((ushort)body.Length)).Concat(body).ToArray();
        }

        /// <summary>
        /// Packs each part by its runtime type: a byte array as it is, a byte as one byte, a string
        /// as ASCII, a double as eight bytes, and anything else as two bytes through
        /// Convert.ToUInt16. Int literals such as 150 therefore take two bytes, and a value outside
        /// 0 to 65535 throws.
        /// </summary>
        static byte[] Cat(params object[] parts)
        {
            return parts.SelectMany(p => p is byte[] b ? b : p is byte x ? new[] { x } : p is string s ? Encoding.ASCII.GetBytes(s) : p is double d ? BitConverter.GetBytes(d) : BitConverter.GetBytes(Convert.ToUInt16(p))).ToArray();
        }

        /// <summary>
        /// A workbook stream with one chart: a bar series "Sales" over Data!B2:B3 with cached
        /// values 1.5 and 2.5, and the title "Title".
        /// </summary>
        static MemoryStream Workbook()
        {
            ushort begin = 0x1033, end = 0x1034;
            return new MemoryStream(Cat(
                Rec(0x0085, Cat(new byte[6], (byte)4, (byte)0, "Data")),
                Rec(0x0809, Cat(0x0600, 0x0020, new byte[12])),
                Rec(0x1002, new byte[16]), Rec(begin),
                Rec(0x1003, Cat(1, 1, 2, 2, 1, 0)), Rec(begin),
                Rec(0x1051, Cat((byte)0, (byte)1, 0, 0, 0)),
                Rec(0x100D, Cat(0, (byte)5, (byte)0, "Sales")),
                Rec(0x1051, Cat((byte)1, (byte)2, 0, 0, 11, (byte)0x3B, 0, 1, 2, 1, 1)),
                Rec(end),
                Rec(0x1025, new byte[32]), Rec(begin), Rec(0x1027, Cat(1, 0, 0)),
                Rec(0x100D, Cat(0, (byte)5, (byte)0, "Title")), Rec(end),
                Rec(0x1017, Cat(0, 150, 0)),
                Rec(0x1065, Cat(1)),
                Rec(0x0203, Cat(0, 0, 0, 1.5)), Rec(0x0203, Cat(1, 0, 0, 2.5)),
                Rec(end), Rec(0x000A)));
        }

        [Fact]
        public void EmbeddedChartBecomesAChartSpace()
        {
            ChartSpace chart = (ChartSpace)EmbeddedExcelChartConverter.ConvertToOpenXmlElement(Workbook(), true);

            BarChart bar = chart.Descendants<BarChart>().Single();
            Assert.Equal(BarDirectionValues.Column, bar.BarDirection.Val.Value);
            BarChartSeries series = bar.Elements<BarChartSeries>().Single();
            Assert.Equal("Sales", series.SeriesText.StringReference.StringCache.InnerText);
            // Expects the sheet name in quotes and both cells made absolute.
            Assert.Equal("'Data'!$B$2:$B$3", series.GetFirstChild<Values>().Descendants<Formula>().Single().Text);
            Assert.Equal(new[] { "1.5", "2.5" }, series.GetFirstChild<Values>().Descendants<NumericValue>().Select(v => v.Text));
            Assert.Equal("Title", chart.Descendants<Title>().Single().InnerText);
        }
    }
}
