using System;
using RallaRen.Longitude.Logging;
using RallaRen.Longitude.Logging.SharePoint;
using System.Collections.ObjectModel;

namespace RallaRen.LongitudePreviewServices.Search
{
    /// <summary>
    /// This class is used to encapsulate a unique RallaRen identifier
    /// </summary>
    public class LongitudeIdentifier
    {

        private static readonly ILongitudeLog Logger = (new ASLogManager() as LogManager).GetLogger(typeof(LongitudeIdentifier));

        private string m_DocumentIdentifier;

        /// <summary>
        /// This private constructor prevents any one else from instantiating this class
        /// </summary>
        /// <param name="longitudeIdString"></param>
        private LongitudeIdentifier(string longitudeIdString)
        {
            m_DocumentIdentifier = longitudeIdString;
        }

        #region Public static methods

        /// <summary>
        /// This method is used to obtain the LongitudeIdentifier object based on the string representation of the identifier
        /// </summary>
        /// <param name="longitudeIdString">the string representation of the identifier</param>
        /// <returns></returns>
        public static LongitudeIdentifier FromString(string longitudeIdString)
        {
            // Passing null is accepted.
            Logger.Debug("FromString", "longitudeIdString = " + longitudeIdString);
            return new LongitudeIdentifier(longitudeIdString);
        }

        #endregion

        #region Public properties

        /// <summary>
        /// The unique identifier for the document
        /// </summary>
        public string Guid
        {
            get { return m_DocumentIdentifier; }
        }

        /// <summary>
        /// The unique RallaRen identifier for the document.
        /// </summary>
        public ReadOnlyCollection<string> GuidCollection
        {
            get
            {
                return new ReadOnlyCollection<string>(new string[]{m_DocumentIdentifier});
            }
        }

        /// <summary>
        /// Checks to see if this object represents more than one RallaRen identifier, indicates that the document is made up of multiple files
        /// </summary>
        public bool IsMultiFile
        {
            get
            {
                // Tests the number of identifiers held by this object.
                return GuidCollection.Count > 1;
            }
        }

        /// <summary>
        /// A method that can be used to check the existence of a certain RallaRen identifier in this file.
        /// </summary>
        /// <param name="g"></param>
        /// <returns></returns>
        public bool ContainsGuid(string g)
        {
            // An ordinal-ignore-case comparison would not be affected by culture here, whereas
            // this invariant-culture comparison is.
            return String.Equals(m_DocumentIdentifier, g, StringComparison.InvariantCultureIgnoreCase);
        }

        #endregion

        #region ToString

        /// <summary>
        /// Overridden To String method will return the string representation of the longitude identifier
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return m_DocumentIdentifier;

        }

        #endregion

        /// <summary>
        /// Returns the trimmed string. Null, empty or whitespace-only input gives an empty string.
        /// </summary>
        private static string GetGuidFromStringInternal(string idStr)
        {
            if (String.IsNullOrEmpty(idStr))
            {
                return String.Empty;
            }

            idStr = idStr.Trim();
            if (idStr.Length == 0)
            {
                return String.Empty;
            }

            try
            {
                return idStr;
            }
            catch (FormatException)
            {
                return String.Empty;
            }
            catch (OverflowException)
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Logs an error whenever the result is empty, which includes whitespace-only input.
        /// </summary>
        public static string GetGuidFromString(string idStr)
        {
            string guid = GetGuidFromStringInternal(idStr);

            if (String.Empty == guid)
            {
                Logger.Error("GetGuidsFromString", string.Format("Invalid value {0}", idStr));
            }

            return guid;
        }
    }
}
