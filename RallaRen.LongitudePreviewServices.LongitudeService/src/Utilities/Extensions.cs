/*
 * Turns ordinary exceptions into typed WCF faults wrapping a LongitudePreviewServiceFault, so a
 * service operation can return them to clients.
 */
using System;
using System.ServiceModel;
using RallaRen.LongitudePreviewServices.Common.Contracts;

namespace RallaRen.LongitudePreviewServices.LongitudeService.Utilities
{
    internal static class Extensions
    {
        public static FaultException<LongitudePreviewServiceFault> GetFaultException(this Exception e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            // Create the fault.
            var fault = new LongitudePreviewServiceFault(e);

            // make the server fault the cause for the exception.
            return new FaultException<LongitudePreviewServiceFault>(fault, fault.Message);
        }

        /// <summary>
        /// Converts only when running inside a WCF operation and the exception is not already this
        /// fault type. Otherwise, or if conversion throws, it returns the original exception
        /// unchanged.
        /// </summary>
        public static Exception CreateFaultException(this Exception e)
        {
            try
            {
                if (!(e is FaultException<LongitudePreviewServiceFault>) && OperationContext.Current != null)
                {
                    return e.GetFaultException();
                }
            }
            catch (Exception)
            {
            }

            return e;
        }
    }
}
