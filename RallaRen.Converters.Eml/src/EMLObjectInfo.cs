namespace RallaRen
{
    /// <summary>
    /// Pairs a string with an int; the constructor stores both as given, with no checks.
    /// </summary>
    internal class EmlObjectInfo
    {
        /// <summary>
        /// Text data for internal use.
        /// </summary>
        public string textData;

        /// <summary>
        /// Int data for internal use.
        /// </summary>
        public int intData;

        public EmlObjectInfo(string textData, int intData)
        {
            this.textData = textData;
            this.intData = intData;
        }
    }
}
