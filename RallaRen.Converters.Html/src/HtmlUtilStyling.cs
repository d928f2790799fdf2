/*
 * Turns CSS line-height, text-align and text-indent values into small objects whose ToString gives
 * the text that HtmlProperties.WriteAttributesImpl writes as XML attributes. Each constructor
 * sorts the raw string by keywords and its last character. Line-height and text-indent give text
 * only for a non-zero absolute length, while text-align always gives its enum name.
 */
using System;

namespace RallaRen
{
	internal class LineHeight
	{
		public const string Name = "line-height";

		public LineHeightType valueType;
		public double value;

		public LineHeight()
		{
			valueType = LineHeightType.normal;
		}

		public LineHeight(string propertyValue)
		{
			this.value = 0;
			this.valueType = LineHeightType.normal;
			if (string.IsNullOrEmpty(propertyValue))
			{
				this.valueType = LineHeightType.normal;
				return;
			}
			if (propertyValue.Contains("normal")) 
				return;
			// The checks run in order. "150%" becomes percent 150, and "12px" takes its value from
			// Length. "inherit" is tested before the non-digit branch, which would otherwise hand
			// it to Length. A bare number such as "1.5" ends in a digit, matches no branch, and
			// stays normal with value 0.
			if (propertyValue[propertyValue.Length - 1] == '%')
			{
				this.valueType = LineHeightType.percent;
				this.value = Double.Parse(propertyValue.Substring(0, propertyValue.Length - 1));
			}
			else if (propertyValue == "inherit")
			{
				valueType = LineHeightType.inherit;
			}
			else if (!Char.IsDigit(propertyValue[propertyValue.Length - 1]))
			{
				Length length = new Length(propertyValue);
				this.valueType = LineHeightType.length;
				this.value = length.Value;
			}
		}
		/// <summary>
		/// Only a non-zero length yields text, and WriteAttributesImpl skips the line-height
		/// attribute when the result is empty.
		/// </summary>
		public override string ToString()
		{
			switch (valueType)
			{
				case LineHeightType.normal:
					return "";
				case LineHeightType.number:
					return "";
				case LineHeightType.percent:
					return "";
				case LineHeightType.length:
					if (value == 0)
						return "";
					return "" + value;
				case LineHeightType.inherit:
					return "";
			}
			return "";
		}
	}

	internal class TextAlign
	{
		public const string Name = "text-align";

		public TextAlignValues textAlign;

		public TextAlign()
		{
			textAlign = TextAlignValues.left;
		}

		public TextAlign(string value)
		{
			ParseProperty(value);
		}

		public override string ToString()
		{
			return textAlign.ToString();
		}

		/// <summary>
		/// Matching is exact and case-sensitive, so "inherit" or "Center" becomes left.
		/// </summary>
		public void ParseProperty(string propertyValue)
		{
			switch (propertyValue)
			{
				case "left":
					this.textAlign = TextAlignValues.left;
					break;
				case "right":
					this.textAlign = TextAlignValues.right;
					break;
				case "center":
					this.textAlign = TextAlignValues.center;
					break;
				case "justify":
					this.textAlign = TextAlignValues.justify;
					break;
				default:
					this.textAlign = TextAlignValues.left;
					break;
			}
		}
	}

	internal class TextIndent
	{
		public const string Name = "text-indent";

		public TextIndentValues valueType;
		public double value;

		public TextIndent()
		{
			valueType = TextIndentValues.lengthUnit;
		}

		public TextIndent(string propertyValue)
		{
			this.value = 0;
			valueType = TextIndentValues.lengthUnit;
			if (string.IsNullOrEmpty(propertyValue))
			{
				this.valueType = TextIndentValues.lengthUnit;
				return;
			}
			// Unlike LineHeight, a bare number such as "10" is parsed directly as a length of 10.
			// "2em" goes through Length, and "25%" is kept as percent 25.
			if (propertyValue[propertyValue.Length - 1] == '%')
			{
				this.valueType = TextIndentValues.percent;
				this.value = Double.Parse(propertyValue.Substring(0, propertyValue.Length - 1));
			}
			else if (propertyValue == "inherit")
			{
				this.valueType = TextIndentValues.inherit;
			}
			else if (Char.IsDigit(propertyValue[propertyValue.Length - 1]))
				value = Double.Parse(propertyValue);
			else
			{
				Length textIndentLength = new Length(propertyValue);
				value = textIndentLength.Value;
			}
		}
		/// <summary>
		/// WriteAttributesImpl writes first-line-indent whenever this object exists, so a percent,
		/// inherit or zero value gives an empty attribute.
		/// </summary>
		public override string ToString()
		{
			switch (valueType)
			{
				case TextIndentValues.lengthUnit:
					{
						if (value == 0)
							return "";
						return "" + value;
					}
				case TextIndentValues.percent:
					return "";
				case TextIndentValues.inherit:
					return "";
			}
			return "";
		}
	}
}
