/*
 * Exception that wraps a failure to fetch document properties in a fixed message asking the user
 * to repeat the preview request.
 */
using System;

namespace RallaRen.LongitudePreviewServices.PreviewService.Exceptions
{
    public class PropertyRetrivalTimeOutException : Exception
    {
        private const string PROPERTY_RETRIVAL_TIMEOUT = "The system could not retrieve requested Document properties , Please perform the preview request again";

        public PropertyRetrivalTimeOutException(Exception ex) : 
            base(PROPERTY_RETRIVAL_TIMEOUT, ex)
        {
        }
    }
}
