using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaRen.LayoutEngine
{
   /// <summary>
   ///  This class describes a numbering level in list generating paragraphs
   ///  </summary>
   internal class ListInfo
   {
      public ListInfo(int level, AutoNumberFormat format, string originalFormat
                                   , int startNumber, string levelText, string lowerLevelFormat, int numid)
      {
         m_level = level;
         m_format = format;
         m_startNumber = startNumber;
         m_levelText = levelText;
         m_lowerLevelFormat = lowerLevelFormat;
         m_originalFormat = originalFormat;
         m_numid = numid;
         // Reset leaves the number one below the start number, so the first Increment yields the
         // start number itself.
         Reset();
      }

      /// <summary>
      /// Numbering group id
      /// </summary>
      public int NumId
      {
         get
         {
            return m_numid;
         }
      }

      /// <summary>
      /// Unparsed string describing the numbering format for this level
      /// </summary>
      public string OriginalFormat
      {
         get
         {
            return m_originalFormat;
         }
      }

      public string LowerLevelFormat
      {
         get
         {
            return m_lowerLevelFormat;
         }
      }

      public string LevelText
      {
         get
         {
            return m_levelText;
         }
      }

      /// <summary>
      /// The current number for this level
      /// </summary>
      public int Number
      {
         get
         {
            return m_number;
         }
      }

      public int Level
      {
         get
         {
            return m_level;
         }
      }

      /// <summary>
      /// The AutoNumber format for this level
      /// </summary>
      public AutoNumberFormat Format
      {
         get
         {
            return m_format;
         }
      }

      /// <summary>
      /// Increments current item number (this function is called for consecutive list items with same numbering type)
      /// </summary>
      public void Increment()
      {
         m_number++;
      }

      /// <summary>
      /// Resets level number to start number (this function is called when a different number is started after a list is finished)
      /// </summary>
      public void Reset()
      {
         // E.g. start number 1 gives 0 here, and the first list item after Increment shows 1.
         m_number = m_startNumber - 1;
      }

      /// <summary>
      /// Determines whether or not 2 different ListInfo objects are the same level within the same list.
      /// </summary>
      /// <param name="listInfo1">1st ListInfo object</param>
      /// <param name="listInfo2">2nd ListInfo object</param>
      /// <returns>true if level the 2 objects represent are the same</returns>
      public static bool Compare(ListInfo listInfo1, ListInfo listInfo2)
      {
         // The level text, numid and current number are not compared, only format, start number
         // and level.
         return listInfo1.m_format == listInfo2.m_format && listInfo1.m_startNumber == listInfo2.m_startNumber
             && listInfo1.m_level == listInfo2.m_level;
      }

      /// <summary>
      /// Parses a string describing the list level information, such as the value from w:ilvl element
      /// </summary>
      /// <param name="listLevel">A string describing the list level</param>
      /// <returns>An integer representing the list level</returns>
      public static int ParseListLevel(string listLevel)
      {
         int level;
         if (int.TryParse(listLevel, out level))
         {
            return level;
         }
         else
         {
            // A missing or non-numeric level is treated as level 0.
            return 0;
         }
      }

      /// <summary>
      /// ParseListFormat picks the enum value whose lower-cased name shares the most of these
      /// keywords with the format text.
      /// </summary>
      private static readonly string[] KeyWordsForListFormat = { "bulleted", "alpha", "lower", "upper", "character",
                                                        "roman", "arabic", "parenboth", "parenr", "period", "plain" };
      /// <summary>
      /// Parses a string describing the list format information, such as the value from w:numFmt element
      /// </summary>
      /// <param name="listFormat">A string describing the list format</param>
      /// <param name="listLevelText">describing the list format of higher list levels</param>
      /// <returns>An AutoNumberFormat describing the list level, Bulleted if not valid</returns>
      public static AutoNumberFormat ParseListFormat(string listFormat, string listLevelText)
      {
         if (false == string.IsNullOrEmpty(listLevelText))
         {
            // One percent sign in the level text means a single-level label; its bracket or period
            // decides the suffix keyword that is appended.
            if (listLevelText.Split('%').Count() - 1 == 1)
            {
               if (listLevelText.Contains("(")) listFormat += "parenboth";
               else if (listLevelText.Contains(")")) listFormat += "parenr";
               else if (listLevelText.Contains(".")) listFormat += "period";
               else listFormat += "plain";
            }
            else if (listLevelText.Split('%').Count() - 1 > 1 && listLevelText.Contains("."))
            {
               listFormat += "period";
            }
         }
         int matches = 0;
         AutoNumberFormat result = AutoNumberFormat.Bulleted;
         foreach (AutoNumberFormat format in Enum.GetValues(typeof(AutoNumberFormat)))
         {
            int thisMatch = 0;
            foreach (var keyWord in KeyWordsForListFormat)
            {
               // decimal is read as arabic and letter as alpha so the raw format names match the
               // enum names, e.g. lowerLetter with a closing parenthesis matches
               // AlphaLowerCharacterParenR.
               if ((listFormat ?? string.Empty).ToLower().Replace("decimal", "arabic").Replace("letter", "alpha").Contains(keyWord) && format.ToString().ToLower().Contains(keyWord))
               {
                  thisMatch++;
               }
            }
            // On a tie the earlier enum value is kept; with no keyword match the result stays
            // Bulleted.
            if (thisMatch > matches)
            {
               matches = thisMatch;
               result = format;
            }
         }

         return result;
      }
      /// <summary>
      /// Parses a string describing the starting number for this list level, such as the value from w:start element
      /// </summary>
      /// <param name="listStartNumber">A string describing the list format</param>
      /// <returns>An integer representing the starting number for this list level</returns>
      public static int ParseListStartNumber(string listStartNumber)
      {
         int levelStart;
         if (int.TryParse(listStartNumber, out levelStart))
         {
            return levelStart;
         }
         else
         {
            // A missing or non-numeric start value means the list starts at 1.
            return 1;
         }
      }

      int m_level;
      int m_number;            // The current list item number for this level.  This will increase by 
      // 1 consecutively and will only set to 1 if the numbering format is
      // changed or if the list is closed.  A list is considered closed when
      // a paragraph decoration other than a list item is encountered.
      string m_levelText;
      string m_lowerLevelFormat;
      string m_originalFormat;
      int m_numid;

      AutoNumberFormat m_format;
      int m_startNumber;
   }


   /// <summary>
   /// Class that will format a list number based on the list numbering type specified
   /// </summary>
   internal static class AutoNumberFormatter
   {
      /// <summary>
      /// Format the specified number in the specified format
      /// </summary>
      /// <param name="number">Number to format</param>
      /// <param name="format">Format to apply</param>
      /// <returns>Formatted list item identifier</returns>
      public static string Format(int number, AutoNumberFormat format)
      {
         string result = string.Empty;           // Formatted identifier string to return

         switch (format)
         {
            default:
               // Unhandled formats, including Bulleted, are reported and give an empty string.
               ErrorHandler.ReportError(new InvalidParameterException("Unhandled numbered list format " + format.ToString()));
               break;

            case AutoNumberFormat.AlphaLowerCharacterParenBoth:
               result = "(" + ConvertDecimalToAlpha(number, true) + ")";
               break;

            case AutoNumberFormat.AlphaUpperCharacterParenBoth:
               result = "(" + ConvertDecimalToAlpha(number, false) + ")";
               break;

            case AutoNumberFormat.AlphaLowerCharacterParenR:
               result = ConvertDecimalToAlpha(number, true) + ")";
               break;

            case AutoNumberFormat.AlphaUpperCharacterParenR:
               result = ConvertDecimalToAlpha(number, false) + ")";
               break;

            case AutoNumberFormat.AlphaLowerCharacterPeriod:
               result = ConvertDecimalToAlpha(number, true) + ".";
               break;

            case AutoNumberFormat.AlphaUpperCharacterPeriod:
               result = ConvertDecimalToAlpha(number, false) + ".";
               break;

            case AutoNumberFormat.ArabicParenBoth:
               result = "(" + number.ToString() + ")";
               break;

            case AutoNumberFormat.ArabicParenR:
               result = number.ToString() + ")";
               break;

            case AutoNumberFormat.ArabicPeriod:
               result = number.ToString() + ".";
               break;

            case AutoNumberFormat.ArabicPlain:
               result = number.ToString();
               break;

            case AutoNumberFormat.RomanLowerCharacterParenBoth:
               result = "(" + ConvertDecimalToRoman(number, true) + ")";
               break;

            case AutoNumberFormat.RomanUpperCharacterParenBoth:
               result = "(" + ConvertDecimalToRoman(number, false) + ")";
               break;

            case AutoNumberFormat.RomanLowerCharacterParenR:
               result = ConvertDecimalToRoman(number, true) + ")";
               break;

            case AutoNumberFormat.RomanUpperCharacterParenR:
               result = ConvertDecimalToRoman(number, false) + ")";
               break;

            case AutoNumberFormat.RomanLowerCharacterPeriod:
               result = ConvertDecimalToRoman(number, true) + ".";
               break;

            case AutoNumberFormat.RomanUpperCharacterPeriod:
               result = ConvertDecimalToRoman(number, false) + ".";
               break;

            case AutoNumberFormat.AlphaLowerCharacterPlain:
               result = ConvertDecimalToAlpha(number, true);
               break;

            case AutoNumberFormat.AlphaUpperCharacterPlain:
               result = ConvertDecimalToAlpha(number, false);
               break;

            case AutoNumberFormat.RomanLowerCharacterPlain:
               result = ConvertDecimalToRoman(number, true);
               break;

            case AutoNumberFormat.RomanUpperCharacterPlain:
               result = ConvertDecimalToRoman(number, false);
               break;
         }

         return result;
      }

      /// <summary>
      /// Convert a decimal number to Alpha notation.  Positive integers in the range [1 .. 26] are equivalent to
      /// the corresponding letter ('A' to 'Z')
      /// </summary>
      /// <param name="number">Decimal number to convert</param>
      /// <param name="lowercase">True if lowercase Alpha, false if uppercase</param>
      /// <returns>Number converted to Alpha notation</returns>
      public static string ConvertDecimalToAlpha(int number, bool lowercase)
      {
         System.Text.StringBuilder str = new System.Text.StringBuilder();

         if (number < 1)
         {
            ErrorHandler.ReportError(new InvalidParameterException("Number " + number.ToString() + " cannot be converted to Alpha notation because it is out of range."));
            return string.Empty;
         }

         // For numbers > 26, repeat the letter.  ie a = 1, b = 2, .. z = 26, aa = 27, bb = 28, ...
         int letterCount = ((number - 1) / 26) + 1;
         // Converts number to letter 'A' - 'Z' 
         char c = (char)(((number - 1) % 26) + ((lowercase) ? (int)'a' : (int)'A'));

         for (int i = 0; i != letterCount; i++)
         {
            str.Append(c);
         }

         return str.ToString();
      }

      /// <summary>
      /// Convert a decimal number to Roman numeral notation.  The decimal number must fall into the range [1 .. 5000]
      /// </summary>
      /// <param name="number">Decimal number to convert</param>
      /// <param name="lowercase">True if lowercase Roman numeral, false if uppercase</param>
      /// <returns>Number converted to Roman numeral notation</returns>
      public static string ConvertDecimalToRoman(int number, bool lowercase)
      {
         System.Text.StringBuilder str = new System.Text.StringBuilder();

         // Values outside 1 to 5000 are reported and give an empty string.
         if (number < 1 || number > 5000)
         {
            ErrorHandler.ReportError(new InvalidParameterException("Number " + number.ToString() + " cannot be converted to Roman notation because it is out of range."));
            return string.Empty;
         }

         try
         {
            str.Append(GenerateRomanNumber(ref number, 1000, 'M'));
            str.Append(GenerateRomanNumber(ref number, 500, 'D'));
            str.Append(GenerateRomanNumber(ref number, 100, 'C'));
            str.Append(GenerateRomanNumber(ref number, 50, 'L'));
            str.Append(GenerateRomanNumber(ref number, 10, 'X'));
            str.Append(GenerateRomanNumber(ref number, 5, 'V'));
            str.Append(GenerateRomanNumber(ref number, 1, 'I'));
            // The additive form is rewritten into subtractive pairs, e.g. 9 becomes VIIII, then
            // VIV, then IX; the order of these replacements matters.
            str.Replace("IIII", "IV");
            str.Replace("VIV", "IX");
            str.Replace("XXXX", "XL");
            str.Replace("LXL", "XC");
            str.Replace("CCCC", "CD");
            str.Replace("DCD", "CM");
         }
         catch (Exception e)
         {
            ErrorHandler.ReportError(new Exception("An error occured while converting number " + number.ToString() + " to Roman notation: " + e.Message));
            return string.Empty;
         }

         if (lowercase)
         {
            return str.ToString().ToLower();
         }
         else
         {
            return str.ToString();
         }
      }

      /// <summary>
      /// List formatting helper method.
      /// Appends the letter once for each whole magnitude contained in the value and subtracts it from the value.
      /// </summary>
      /// <param name="value">Value to be translated.</param>
      /// <param name="magnitude">Specific number value of a given power of ten.</param> 
      /// <param name="letter">The letter associated with input.</param>
      /// <returns>Roman numeral formatted value.</returns>
      private static string GenerateRomanNumber(ref int value, int magnitude, char letter)
      {
         System.Text.StringBuilder str = new System.Text.StringBuilder();

         // Takes off the magnitude as many times as it fits, leaving the remainder in value for
         // the next smaller letter.
         while (value >= magnitude)
         {
            value = value - magnitude;
            str.Append(letter);
         }
         return str.ToString();
      }

   }


   /// <summary>
   /// Numbered list numbering state.
   /// This is a class that contains list nesting information
   /// </summary>
   internal class ListNumberingAlgorithm
   {
      Stack<ListInfo> m_levels = new Stack<ListInfo>();  // Current nesting levels of a numbered list
      Dictionary<int, int> m_listDictionary = new Dictionary<int, int>(); // Dictionary stores the unique list that document has, sorted by numid.
      /// <summary>
      /// Maps each numid to its own map of level to number.
      /// </summary>
      Dictionary<int, Dictionary<int, int>> m_listDictionaryEx = new Dictionary<int, Dictionary<int, int>>();//tuple of numId = <level, start number>

      /// <summary>
      /// Push the given shema info
      /// </summary>
      /// <param name="info">schema to push</param>
      public void Push(ListInfo info)
      {
         m_levels.Push(info);
      }

      /// <summary>
      /// Pop the schema from the top of the stack.
      /// </summary>
      /// <returns>schema that was popped.</returns>
      public ListInfo Pop()
      {
         // Stack.Pop and Peek throw on an empty stack, so callers check IsEmpty first.
         return m_levels.Pop();
      }

      /// <summary>
      /// Return a schema from the top of the stack. 
      /// </summary>
      /// <returns>schema from top of the stack.</returns>
      public ListInfo Top()
      {
         return m_levels.Peek();
      }

      /// <summary>
      /// Clear all the levels of the stack
      /// </summary>
      public void ClearAllLevels()
      {
         m_levels.Clear();
      }

      /// <summary>
      /// Return true if the stack is empty (no lists)
      /// </summary>
      public bool IsEmpty
      {
         get
         {
            return 0 == m_levels.Count;
         }
      }

      /// <summary>
      /// The dictionary of lists keyed by numid; each value maps a level to a number.
      /// </summary>
      public Dictionary<int, Dictionary<int, int>> ListDictionary
      {
         get
         {
            return this.m_listDictionaryEx;
         }
      }
   }
}
