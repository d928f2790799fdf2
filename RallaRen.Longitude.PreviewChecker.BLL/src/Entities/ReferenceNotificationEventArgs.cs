/*
 * Event data for a found reference, a message, or both. The constructors chain to the two-argument
 * form, and the single-argument ones leave the other member null.
 */
using System;

namespace RallaRen.Longitude.PreviewChecker.BLL.Entities
{
    public class ReferenceNotificationEventArgs : EventArgs
    {
        public DocumentReference Reference;
        public string Message { get; set; }

        public ReferenceNotificationEventArgs(string message) : this(null, message)
        {

        }
        public ReferenceNotificationEventArgs(DocumentReference reference) : this(reference, null)
        {

        }

        public ReferenceNotificationEventArgs(DocumentReference reference, string message)
            : this()
        {
            Reference = reference;
            Message = message;
        }

        public ReferenceNotificationEventArgs()
        {

        }


    }
}
