using System;
using System.ServiceModel;
using log4net;
using SmartPreview.Common.Contracts;

namespace SmartPreview.Common.Configuration
{
    /// <summary>
    /// Base of the services: turns an exception of an operation into the fault the client gets.
    /// </summary>
    public abstract class FaultService
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(FaultService));

        /// <summary>
        /// PreviewException and SerializerException go out as their own faults (their throwers log
        /// them); any other exception is logged under a new correlation id and goes out as a PreviewEx fault.
        /// </summary>
        protected T HandleExceptions<T>(Func<T> operation)
        {
            try
            {
                return operation();
            }
            catch (PreviewException ex)
            {
                throw ex.Fault;
            }
            catch (SerializerException ex)
            {
                throw ex.Fault;
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception ex)
            {
                var previewException = new PreviewException(ex);
                Logger.Error("Correlation ID " + previewException.GetCorrelationId(), ex);
                throw previewException.Fault;
            }
        }
    }
}
