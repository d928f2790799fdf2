using System.Web;
using log4net;

namespace RallaRen.Longitude.WebAdmin
{
    /// <summary>
    /// Represent the base page pre-condition class, must-have for ensuring configuration requirements in <b>Longitude</b>.
    /// Pc classes can be chained together. For example, we can have two pre-conditions - checks if the farm is set up
    /// correctly, and another one to ensure that no task is running. If those checks should be performed for the page,
    /// then we create a farm-checking pre-condition object, passing a task-checking pre-condition object to the constructor
    /// as the next page condition. If any of the checks fails, user will be redirected to the appropriate configuration error page.
    /// Otherwise, page urdisplayed for user.
    /// </summary>
    public class PagePreCondition
    {
        #region Construction

        /// <summary>
        /// Represents an empty constructor.
        /// </summary>
        public PagePreCondition()
        {
        	m_Next = null;
        }

        /// <summary>
        /// Represents a constructor with a next PC parameter.
        /// </summary>
        /// <param name="next"></param>
        public PagePreCondition(PagePreCondition next)
        {
			m_Next = next;
        }
        
        #endregion

        #region Other Methods

        /// <summary>
        /// This condition runs first, then the next one in the chain. A redirect in DoEnsure ends
        /// the request, so later links never run.
        /// </summary>
        public void Ensure()
        {
            DoEnsure();

            if (m_Next != null)
            {
            	m_Next.Ensure();
            }
        }

        /// <summary>
        /// The default does nothing, so a bare PagePreCondition always passes.
        /// </summary>
        protected virtual void DoEnsure()
        {
        }

        #endregion

        #region Private Definitions & Members

        private PagePreCondition m_Next;

        #endregion
    }
}
