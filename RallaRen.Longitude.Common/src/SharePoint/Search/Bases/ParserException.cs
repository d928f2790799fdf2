/*
 * Serializable exception wrapping a message with the inner exception that caused it.
 */
using System;

namespace RallaRen.SharePoint.Search.Bases
{
    [Serializable()]
    public class ParserException : Exception
    {

        public ParserException(string message, Exception ex) : base(message, ex)
        {

        }
    }
}
