/*
 * Carries the outcome of one finished work item to event handlers: the item plus exactly one of an
 * error, a work duration or a timeout flag, each set by its own constructor so the other members
 * keep their default values.
 */
using System;

namespace RallaRen.Library.DocumentPreviewGenerator
{
    public class ActionFinishedEventArgs<T> : EventArgs
    {
        public ActionFinishedEventArgs(T item, Exception ex)
        {
            Item = item;
            Error = ex;
        }

        public ActionFinishedEventArgs(T item, TimeSpan workTime)
        {
            Item = item;
            WorkTime = workTime;
        }

        public ActionFinishedEventArgs(T item, bool isTimeout)
        {
            Item = item;
            IsTimeout = isTimeout;
        }

        public T Item { get; private set; }

        public Exception Error { get; private set; }

        public TimeSpan WorkTime { get; private set; }

        public bool IsTimeout { get; private set; }
    }
}
