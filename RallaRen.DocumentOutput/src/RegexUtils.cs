using System;
using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// Important class used for various Regular Expression Activities in the Application at both Client and Web Server Tiers
/// </summary>
namespace RallaRen
{
    public static class RegexUtils
    {
        public const string MAILTO = "mailto:";

        private static void ConvertUnicodeDomainNames(string strIn)
        {
            // The timeout bounds the IDN replacement. A timeout or a mapping error is thrown to
            // IsValidEmail, which then returns false.
            strIn = Regex.Replace(strIn, @"(@)(.+)$", DomainMapper, RegexOptions.None, TimeSpan.FromMilliseconds(200));
        }

       public static bool IsValidEmail(string strIn)
       {
            bool isValid = false;
            //modified to now allow for "mailto:" sub-scheme
            const string pattern = @"^(mailto:)|^(?("")(""[^""]+?""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9]{2,17}))$";

            if (string.IsNullOrEmpty(strIn))
            {
                return false;
            }
            // Use IdnMapping class to convert Unicode domain names.
            try
            {
                ConvertUnicodeDomainNames(strIn);
            }
            catch (Exception ex)
            {
                Logger.Warn("Email regex replacement of unicode domain names failed. The email address may not be valid. Reported error was: " + ex.Message);
                return false;
            }
            // Return true if strIn is in a valid e-mail format.
            try
            {
                // The timeout guards against catastrophic backtracking. A
                // RegexMatchTimeoutException is caught below and treated as invalid.
                isValid = Regex.IsMatch(strIn, pattern,
                        RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
            }
            catch (Exception ex)
            {
                Logger.Warn("Email regex match operation failed. The email address may not be valid. Reported error was: " + ex.Message);
                isValid = false;
            }
            return isValid;
        }

        public static bool IsValidUrl(string strIn)
        {
            bool isValid = false;
            const string pattern = @"^(https?:\/\/([\w.]+\/?)\S*)$";

            if (string.IsNullOrEmpty(strIn))
            {
                return false;
            }

            // Return true if strIn is in a valid Url format.
            try
            {
                isValid = Regex.IsMatch(strIn, pattern,
                    RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
            }
            catch (Exception ex)
            {
                Logger.Warn("Url regex match operation failed. The email address may not be valid. Reported error was: " + ex.Message);
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// Remove all ending punctuations
        /// </summary>
        public static string CleanEndingPunctuation(string text)
        {
            const string pattern = @"(\p{P})*$";
            // Strips a trailing run of Unicode punctuation, so "Hello!?" becomes "Hello".
            // Punctuation inside the text is kept.
            return Regex.Replace(text, pattern, string.Empty);
        }

        // Convert the match for a non-ASCII domain name.
        private static string DomainMapper(Match match)
        {
            // IdnMapping class with default property values.
            IdnMapping idn = new IdnMapping();
            // Group 1 is the "@" and group 2 is the domain, so the "@" is put back before the
            // ASCII form.
            string domainName = match.Groups[2].Value;

            domainName = idn.GetAscii(domainName);

            return match.Groups[1].Value + domainName;
        }

        public static string ExtractDouble(string value)
        {
            // Whitespace-only input throws, just like null or empty input.
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("Value and pattern cannot be null or empty.");
            }

            string pattern = @"-?\d+(\.\d+)?"; //Matches number even if it's surrounded by other text
            // Returns only the first number found, for example "-3.5" from "x=-3.5cm". Returns an
            // empty string when there is no number.
            return Regex.Match(value, pattern).Value;
        }
    }
}
