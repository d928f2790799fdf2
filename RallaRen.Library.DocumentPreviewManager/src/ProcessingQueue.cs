/*
 * A pair of FIFO queues, where Dequeue drains the prior queue before touching the normal one.
 * Count sums both queues. The class does no locking itself; callers lock SyncRoot around each
 * call. Prior enqueueing skips items already in the prior queue, compared with Equals.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

#endregion

namespace RallaRen.Library.DocumentPreviewManager
{
    /// <summary>
    /// A sequence of processing items that supports or can support prior and non-prior enqueueing items as well as Dequeue FIFO operation support.
    /// </summary>
    /// <typeparam name="T">type of item in queue (class or struct)</typeparam>
    public class ProcessingQueue<T>
    {
        public object SyncRoot
        {
            get { return m_SyncRoot; }
        }
        /// <summary>
        /// Always enqueues at normal priority.
        /// </summary>
        public void Enqueue(T item)
        {
            Enqueue(item, false);
        }

        public void Enqueue(T item, bool isPrior)
        {
            if (isPrior)
            {
                // A linear scan of the prior queue. An item already there is silently skipped.
                if (!m_PriorQueue.Any(i => i.Equals(item)))
                    m_PriorQueue.Enqueue(item);
            }
            else
            {
                m_NormalQueue.Enqueue(item);
            }
                
        }

        /// <summary>
        /// Adds everything to the normal queue with no duplicate check and no failure list.
        /// </summary>
        public void EnqueueRange(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                m_NormalQueue.Enqueue(item);
            }
        }
        /// <summary>
        /// Items already in the prior queue are filtered out in both modes, and are not reported as
        /// failed. Duplicates within the input itself are kept. The returned list holds only items
        /// whose enqueue threw.
        /// </summary>
        public List<T> EnqueueRange(IEnumerable<T> items,bool isPrior)
        {
            var listOfFiledDocs = new List<T>();
            var filesToQueue = items.Where(item=>!m_PriorQueue.Any(i=>i.Equals(item))).ToList();

            if (isPrior)
            {
                foreach (var item in filesToQueue)
                {
                    try
                    {
                        m_PriorQueue.Enqueue(item);
                    }
                    catch (Exception)
                    {
                        listOfFiledDocs.Add(item);
                    }
                }
            }
            else
            {
                foreach (var item in filesToQueue)
                {
                    try
                    {
                        m_NormalQueue.Enqueue(item);
                    }
                    catch (Exception)
                    {
                        listOfFiledDocs.Add(item);
                    }
                }
            }
            return listOfFiledDocs;
        }

        /// <summary>
        /// When both queues are empty, Queue&lt;T&gt;.Dequeue throws InvalidOperationException.
        /// Callers check Count first.
        /// </summary>
        public T Dequeue()
        {
            if (m_PriorQueue.Count > 0)
            {
                return m_PriorQueue.Dequeue();
            }
            return m_NormalQueue.Dequeue();
        }

        public int Count
        {
            get { return m_NormalQueue.Count + m_PriorQueue.Count; }
        }

        public void Clear()
        {
            m_PriorQueue.Clear();
            m_NormalQueue.Clear();
        }
        #region fields
        readonly TraceSwitch m_Trace = new TraceSwitch("Processing queue", "Log messages from processing queue");
        private readonly Queue<T> m_NormalQueue = new Queue<T>();
        private readonly Queue<T> m_PriorQueue = new Queue<T>();
        /// <summary>
        /// The object callers lock on; it is exposed through SyncRoot.
        /// </summary>
        readonly object m_SyncRoot = new object();
        #endregion
    }
}
