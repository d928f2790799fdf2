using System;
using System.Collections.Generic;
using RallaRen.Longitude.PreviewChecker.BLL.Entities;
using log4net;

namespace RallaRen.Longitude.PreviewChecker.BLL.ReferenceFinders
{
    /// <summary>
    /// Base class for reference finders
    /// </summary>
    abstract class BaseReferenceFinder : IReferenceFinder
    {
        /// <summary>
        /// Occurs when reference finder wants to notify something.
        /// </summary>
        public event EventHandler<ReferenceNotificationEventArgs> Message;

        /// <summary>
        /// Notifies subscribers of the <see cref="Message"/> event.
        /// </summary>
        /// <param name="args">The <see cref="ReferenceNotificationEventArgs"/> instance containing the event data.</param>
        protected void OnMessage(ReferenceNotificationEventArgs args)
        {
            // This has the same check-then-invoke pattern as the manager, with the same race if
            // handlers are removed on another thread.
            if (Message != null)
            {
                Message(this, args);
            }
        }

        /// <summary>
        /// Searches the references of the given document.
        /// </summary>
        /// <param name="request">Document search request</param>
        /// <returns>
        /// Returns the list of references to this document. Each reference is found in by the means of this IReferenceFinder.
        /// </returns>
        public abstract List<DocumentReference> SearchReference(ReferenceSearchRequest request);
    }
}
