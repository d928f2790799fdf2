/*
 * Raised by StemmerFactory when no stemmer is registered for the site locale or any parent
 * culture.
 */
using System;

namespace RallaRen.LongitudePreviewServices.Search.Stemming
{
    public class StemmerDoesNotExistException : Exception
    {
        public StemmerDoesNotExistException(string errorMessage) : base(errorMessage)
        {
        }
    }
}
