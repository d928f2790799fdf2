namespace RallaRen
{
    public enum ToleranceLevel
    {
        /// <summary>
        /// Some invalid data in this document is fine (e.g missing fonts). Conversion will continue but errors will be logged in the log files (if configured).
        /// </summary>
        Tolerant = 0,

        /// <summary>
        /// Any invalid data in this document is not acceptable. Conversion will fail.
        /// </summary>
        Strict = 1,
    }
}
