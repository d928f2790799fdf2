using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RallaRen
{
	internal class Util
	{
		public static readonly float POINTS_TO_PX = 1.3333334f;
		public static readonly int MAX_DECIMAL_PLACES = 10;

		/// <summary>
		/// Method to find whether a character is an Arabic or not
		/// </summary>
		/// <param name="ch">char to be checked</param>
		/// <returns>True or False</returns>
		public static bool IsArabic(char ch)
		{
			if ((ch >= 0x0600 && ch <= 0x06FF) || (ch >= 0x0750 && ch <= 0x077F) || (ch >= 0xFB50 && ch <= 0xFDFF) || (ch >= 0xFE70 && ch <= 0xFEFF))
				return true;
			else
				return false;
		}

		/// <summary>
		/// Method to find whether a character is an Hebrew or not
		/// </summary>
		/// <param name="ch">char to be checked</param>
		/// <returns>True or False</returns>
		public static bool IsHebrew(char ch)
		{
			return ((ch >= 0x0590 && ch <= 0x05FF)
			  || (ch >= 0xFB1D && ch <= 0xFB40));
		}

		/// <summary>
		/// Method to find whether the given text contains Arabic or Hebrew character
		/// </summary>
		/// <param name="text">String to be searched in</param>
		/// <returns>True or False</returns>
		public static bool IsArabicOrHebrew(string text)
		{
			foreach (char c in text)
			{
				if (IsArabic(c) || IsHebrew(c))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Method to find the xf index for the specified column
		/// </summary>
		/// <param name="colinfoList">Collection of columns to be searched in</param>
		/// <param name="colIdx">Column id</param>
		/// <returns>xf index</returns>
		public static int GetXfIndex(List<COLINFO> colinfoList, uint colIdx)
		{
			foreach (COLINFO colinfo in colinfoList)
			{
				if ((colinfo.ColFirst <= colIdx) &&
				  (colinfo.ColLast >= colIdx))
				{
					return colinfo.XFIndex;
				}
			}
			return 0;
		}

        /// <summary>
        /// returns the rgb color in hex from the color code
        /// </summary>
        /// <param name="colorValue">15bit/16bit color code</param>
        /// <param name="xlsDocument">Reference to the excel document</param>
        /// <param name="xlsSheet">Reference to the excel sheet</param>
        /// <returns>rgb color code in hex</returns>
        public static string GetRgb(uint colorValue, XlsDocument xlsDocument, XlsSheet xlsSheet)
        {
			RGBColor rGBColor= new RGBColor(colorValue);
			return rGBColor.HexCode6Digits;
        }

		/// <summary>
		/// Method to convert the row and column index
		/// to the format used in excel e.g. J12 instead of Ref="9" Value="I12" 
		/// </summary>
		/// <param name="colnumber">column number</param>
		/// <param name="rownumber">row number</param>
		/// <returns></returns>
		public static string ConvertCellReference(int colnumber, string rownumber, bool colRelative, bool rwRelative)
		{
			string colref = "";
			int remainder = 0;

			if (colnumber < 26)
				colref += (char)(colnumber + 65);
			else if (colnumber < Math.Pow(26, 2))
			{
				remainder = colnumber % 26;
				colnumber = colnumber / 26;
				colref += (char)(colnumber + 64);
				colref += (char)(remainder + 65);
			}
			else if (colnumber < Math.Pow(26, 3))
			{
				remainder = (int)(colnumber % (Math.Pow(26, 2)));
				colnumber = (int)(colnumber / (Math.Pow(26, 2)));
				colref += (char)(colnumber + 64);
				colnumber = remainder;
				remainder = colnumber % 26;
				colnumber = colnumber / 26;
				colref += (char)(colnumber + 64);
				colref += (char)(remainder + 65);
			}

			if (colRelative == false)
				colref = "$" + colref;

			if (rwRelative == false)
				rownumber = "$" + rownumber;

			colref = colref + rownumber;
			return colref;
		}

		/// <summary>
		/// Method to convert a column reference to column index
		/// </summary>
		/// <param name="colReference"></param>
		/// <returns></returns>
		public static ushort ConvertColumnReference(string colReference)
		{
			int colIndex = 0;
			for (int i = 1; i <= colReference.Length; i++)
				colIndex += (Convert.ToInt32(colReference[i - 1] - 64) * (int)Math.Pow(26, colReference.Length - i));
			return (ushort)(colIndex - 1);
		}

		public static float FloatFrom1616(uint number)
		{
			byte[] numberArray = BitConverter.GetBytes(number);
			int integerComponent = BitConverter.ToInt16(numberArray, 2);
			uint decimalComponent = BitConverter.ToUInt16(numberArray, 0);
			return (float)((decimal)integerComponent + (decimal)decimalComponent / 65536);
		}

		public static string GetFractionFormat(double value, int p)
		{
			if (p > 0)
			{
				int integralPart = (int)value;
				double fractionPart = value - integralPart;
				StringBuilder result = new StringBuilder(integralPart.ToString());
				var q = Math.Pow(10, p - 1);
				result.Append(q.ToString(" 0/"));
				result.Append(Math.Round(q / fractionPart, p - 1));
				return result.ToString();
			}
			return string.Empty;
		}

		/// <summary>
		/// Converts the cell values to custom user cell formats
		/// </summary>
		/// <param name="doubleVal">Cell value</param>
		/// <param name="fmt">Cell format specified by the user</param>
		/// <returns>Formatted string</returns>
		public static string GetCustomCellFormat(double doubleVal, string fmt)
		{
			try
			{
				string[] sections = fmt.Split(';');
				string f = string.Empty;
				if (sections.Length == 4 || sections.Length == 3)
				{
					if (doubleVal > 0.0)
					{
						f = sections[0];
					}
					else if (doubleVal < 0.0)
					{
						f = sections[1];
					}
					else
					{
						f = sections[2];
					}
				}
				if (sections.Length == 2)
				{
					if (doubleVal > 0.0)
					{
						f = sections[0];
					}
					else if (doubleVal < 0.0)
					{
						f = sections[1];
					}
					else
					{
						f = sections[0];
					}
				}
				if (sections.Length == 1)
				{
					if (doubleVal > 0.0)
					{
						f = sections[0];
					}
					else if (doubleVal < 0.0)
					{
						f = sections[0];
					}
					else
					{
						f = sections[0];
					}
				}
				if (f.IndexOf("General") == 0)
				{
					if (f == "General")
					{
						return doubleVal.ToString();
					}
					else if (f.Length >= "General".Length + 3)
					{
						f = f.Substring("General".Length + 3);
						f = f.Remove(f.Length - 1);
						return doubleVal.ToString() + " " + f;
					}
					return doubleVal.ToString();
				}
				if (f.LastIndexOf(']') != -1)
					f = f.Substring(f.LastIndexOf(']') + 1);
				if (f.IndexOf('*') != -1)
				{
					f = f.Remove(f.IndexOf('*'), 1);
				}
				while (f.IndexOf('_') != -1)
				{
					f = f.Remove(f.IndexOf('_'), 2);
				}
				if (doubleVal == 0.0)
					//To strip off excel's render of a 0 as a space
					f = f.Replace("?", " ");
				if (IsDate(f))
				{
					return GetDateTime(doubleVal).ToString(Regex.Replace(f, "(?<![hH][^a-zA-Z]*|m)m+(?![^a-zA-Z]*[sS]|m)", match => match.Value.ToUpper()));
				}
				if (sections.Length > 1)
					return Math.Abs(doubleVal).ToString(f);
				else
					return doubleVal.ToString(f);
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				ErrorHandler.ReportError(e);
			}
			return "";
		}
		/// <summary>
		/// Rounds the cell value to fit the significant number of digits.
		/// </summary>
		/// <param name="cellValue">The real value of the cell in string</param>
		/// <returns>A fixed length number after rounding the number.</returns>
		public static string RoundPrecision(string cellValue)
		{
			double cellValueDouble;
			bool b = double.TryParse(cellValue, out cellValueDouble);
			if (b == true)
			{
				int intDigits = cellValue.IndexOf('.');
				int rddigits = Math.Max(0, MAX_DECIMAL_PLACES - intDigits);
				cellValueDouble = Math.Round(cellValueDouble, rddigits, MidpointRounding.AwayFromZero);
				string newValue = cellValueDouble.ToString();
				int E = newValue.IndexOf('E');
				if (E >= 0)
				{
					StringBuilder cellValueBuilder = new StringBuilder(MAX_DECIMAL_PLACES + 1);
					int requiredLength = MAX_DECIMAL_PLACES - (newValue.Length - E); //Excludes E and its superscript

					for (int i = 0; i <= requiredLength; i++)
					{
						if (newValue.Length == i)
							break;
						cellValueBuilder.Append(newValue[i]);
					}
					return cellValueBuilder.Append(newValue.Substring(E)).ToString(); //appends E and its superscript
				}
				else
					return newValue;
			}
			return cellValue;
		}


		public static DateTime GetDateTime(Double val)
		{
			double days = (int)val;
			double hours = val - (int)val;
			DateTime date = new DateTime(1900, 1, 1);
			if (days > 60)
			{
				date = date.AddDays(days - 2);
			}
			else
			{
				date = date.AddDays(days - 1);
			}
			date = date.AddDays(hours);
			return date;
		}
		/// <summary>
		/// Determines whether a specified format string represents date
		/// </summary>
		/// <param name="fmt"></param>
		/// <returns>True - if date type else false</returns>
		public static bool IsDate(string fmt)
		{
			string unquotedFormat = Regex.Replace(fmt, " ?\".*?\"", string.Empty);
			if (unquotedFormat.Contains("m") || unquotedFormat.Contains("d") || unquotedFormat.Contains("y") || unquotedFormat.Contains("s"))
				return true;
			return false;
		}
	}
}
