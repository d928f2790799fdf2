/*
 * Exception for serialization failures that passes a message and a target type to a SerializerEx
 * payload. The generic form takes the type from its type argument, and Fault wraps the payload for
 * an HTTP 400 reply.
 */
using SmartPreview.Common.Contracts;
using System;
using System.Net;
using System.ServiceModel.Web;

namespace SmartPreview.Common.Contracts
{
    public class SerializerException<TSerializationType> : SerializerException
    {
        public SerializerException(string value) : base(value, typeof(TSerializationType))
        {

        }
    }

    public class SerializerException : Exception
    {
        SerializerEx _ex = null;

        public SerializerException(string value, Type type)
        {
            _ex = new SerializerEx(value, type);
        }

        public WebFaultException<SerializerEx> Fault
        {
            get
            {
                return new WebFaultException<SerializerEx>(_ex, HttpStatusCode.BadRequest);
            }
        }

    }
}
