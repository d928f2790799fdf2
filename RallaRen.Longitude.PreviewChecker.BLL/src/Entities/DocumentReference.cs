/*
 * Describes one place where a document URI was found: the source, how the URI matched, a status, a
 * timestamp and the matching text.
 */
using System;

namespace RallaRen.Longitude.PreviewChecker.BLL.Entities
{
    public class DocumentReference
    {
        public string DocumentUri { get; set; }
        public ReferenceSource Source { get; set; }
        public UriMatchType MatchType { get; set; }
        public ReferenceStatus Status { get; set; }
        public DateTime Timestamp { get; set; }
        public string ReferenceText { get; set; }

        /// <summary>
        /// Equality uses only DocumentUri, Source and ReferenceText. Two references that differ
        /// just in MatchType, Status or Timestamp are equal, so a hash set keeps only one of them.
        /// </summary>
        public bool Equals(DocumentReference other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return Equals(other.DocumentUri, DocumentUri) &&
                   Equals(other.Source, Source) &&
                   Equals(other.ReferenceText, ReferenceText);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // An object whose runtime type is not exactly DocumentReference is never equal, even
            // if it derives from it.
            if (obj.GetType() != typeof (DocumentReference))
            {
                return false;
            }
            return Equals((DocumentReference) obj);
        }

        /// <summary>
        /// Hashes the same three fields as Equals, so equal references share a hash. These
        /// properties are settable, so changing one while the object is a hash-set member or
        /// dictionary key breaks lookups.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int result = (DocumentUri != null ? DocumentUri.GetHashCode() : 0);
                result = (result*397) ^ Source.GetHashCode();
                result = (result*397) ^ (ReferenceText != null ? ReferenceText.GetHashCode() : 0);
                return result;
            }
        }
    }
}
