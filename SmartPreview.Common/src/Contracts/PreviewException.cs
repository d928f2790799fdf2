/*
 * Wraps a caught exception in one PreviewEx payload, created once in the constructor, so the
 * correlation id stays the same across the getters and every Fault. The service can throw Fault to
 * return HTTP 400 carrying that payload.
 */
using System;
using System.Net;
using System.ServiceModel.Web;

namespace SmartPreview.Common.Contracts
{
    public class PreviewException : Exception
    {
        PreviewEx _ex = null;

        public PreviewException(Exception value)
        {
            _ex = new PreviewEx(value);
        }

        public string GetCorrelationId()
        {
            return _ex.Correlation;
        }
        
        public string GetMessage()
        {
            return _ex.Message;
        }

        public string GetStack()
        {
            return _ex.Stack;
        }

        public WebFaultException<PreviewEx> Fault
        {
            get
            {
                return new WebFaultException<PreviewEx>(_ex, HttpStatusCode.BadRequest);
            }
        }

    }
}
