/*
 * Wraps another business transaction: Start logs, delegates to the wrapped Transaction and logs
 * completion. Rollback only logs and does not call the wrapped transaction's Rollback.
 */
using log4net;

namespace RallaRen.Longitude.WebAdmin
{
    /// <summary>
    /// The task creates Default People Scope in the 'People Search' configuration section.
    /// </summary>
    public class CreateDefaultPeopleScopeTask : IBusinessTransaction
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(CreateDefaultPeopleScopeTask));

        public IBusinessTransaction Transaction { get; set; }

        public CreateDefaultPeopleScopeTask(IBusinessTransaction transaction)
        {
            Transaction = transaction;
        }

        public void Start()
        {
            m_Log.Debug("CreateDefaultPeopleScopeTask transaction started.");
            // A null Transaction throws NullReferenceException here. An exception from the wrapped
            // transaction skips the completion log and reaches the caller.
            Transaction.Start();
            m_Log.Debug("CreateDefaultPeopleScopeTask transaction completed successfully.");
        }

        public void Rollback()
        {
            m_Log.Debug("CreateDefaultPeopleScopeTask transaction rollback called.");
        }
    }    
}
