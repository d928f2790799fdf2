/*
 * Holds two process-wide static values, a flag and a text that the setter stores trimmed of
 * surrounding whitespace.
 */
namespace RallaRen
{
    using System;

    internal static class FieldCh
    {
        private static bool _isOpened;
         private static string  _instrText;

        public static string InstrText
        {
            get { return _instrText; }
            set { _instrText = value.Trim(); }
        }

        public static bool IsOpened { get => _isOpened; set => _isOpened = value; }
    }
}
