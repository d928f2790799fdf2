/*
 * Routes reported errors by a fixed tolerance level. Strict mode throws, while tolerant mode logs
 * the error and lets the caller carry on.
 */
using System;

namespace RallaRen
{
    public static class ErrorHandler
    {
        /// <summary>
        /// This is readonly and set to Tolerant, so ReportError always logs and never throws.
        /// </summary>
        private static readonly ToleranceLevel m_toleranceLevel = ToleranceLevel.Tolerant;

        public static void ReportError(Exception e)
        {
            if (m_toleranceLevel == ToleranceLevel.Strict)
            {
                throw new StrictValidationException(e);
            }
            else
            {
                Logger.Warn(e.Message);
                // The full exception text goes only to debug, while the warning holds just the
                // message.
                Logger.Debug($"Error details: {e.ToString()}");
            }
        }
    }
}
