using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Text;
using log4net;

namespace SmartPreview.Common.Contracts
{
    /// <summary>
    /// Base of the proxy services: turns a failed call to the preview service into the error body
    /// the browser gets. That is the fault body the service sent, or a PreviewEx of the exception.
    /// </summary>
    public abstract class ErrorHandler
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ErrorHandler));

        protected string HandleException(ProtocolException exception, string methodName)
        {
            string body = null;
            var response = (exception.InnerException as WebException)?.Response;
            if (response != null)
            {
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    body = reader.ReadToEnd();
                }
            }
            if (string.IsNullOrEmpty(body))
            {
                using (var stream = new MemoryStream())
                {
                    new DataContractJsonSerializer(typeof(PreviewEx)).WriteObject(stream, new PreviewEx(exception));
                    body = Encoding.UTF8.GetString(stream.ToArray());
                }
            }
            Logger.Error("[" + methodName + "] " + body, exception);
            return body;
        }

        /// <summary>
        /// The error body as a stream, for operations that answer with a stream; hasError is set.
        /// </summary>
        protected Stream HandleException(ProtocolException exception, out bool hasError, string methodName)
        {
            hasError = true;
            return new MemoryStream(Encoding.UTF8.GetBytes(HandleException(exception, methodName)));
        }
    }
}
