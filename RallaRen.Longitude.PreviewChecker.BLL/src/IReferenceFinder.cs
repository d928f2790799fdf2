/*
 * Contract for one source that searches for references to a document and can raise Message
 * notifications.
 */
using System;
using System.Collections.Generic;
using RallaRen.Longitude.PreviewChecker.BLL.Entities;

namespace RallaRen.Longitude.PreviewChecker.BLL
{
    public  interface IReferenceFinder
    {
        List<DocumentReference> SearchReference(ReferenceSearchRequest request);

        event EventHandler<ReferenceNotificationEventArgs> Message;
    }
}
