using System;
using System.Runtime.CompilerServices;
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
                throw Fault(ex);
            }
            catch (SerializerException ex)
            {
                throw Fault(ex);
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception ex)
            {
                var previewException = new PreviewException(ex);
                Logger.Error("Correlation ID " + previewException.GetCorrelationId(), ex);
                throw Fault(previewException);
            }
        }

        // The faults are WebFaultExceptions, which Mono's System.ServiceModel.Web lacks: naming them
        // only in these methods keeps HandleExceptions (and so the operation) runnable there, where
        // reading the fault fails and the client gets the runtime's internal-error fault instead.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Exception Fault(PreviewException ex)
        {
            return ex.Fault;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Exception Fault(SerializerException ex)
        {
            return ex.Fault;
        }
    }
}
