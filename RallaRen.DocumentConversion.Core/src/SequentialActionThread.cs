/*
 * Runs DoAction on items from a shared queue, one at a time, on a dedicated worker thread, raising
 * ActionFinished with the work time or the error for each item. Start launches the worker and Wait
 * blocks until the queue is drained. Another thread may call AbortCurrentActionIfTimeout: it
 * reports the current item as timed out, aborts the worker and starts a new one, which carries on
 * with the remaining items. The worker and the aborting caller share the current item, its start
 * time and the running flag under m_CurrentItemSyncRoot.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace RallaRen.DocumentConversion
{
	public class ActionFinishedEventArgs<T> : EventArgs
	{
		public T Item
		{
			get;
			private set;
		}

		public Exception Error
		{
			get;
			private set;
		}

		public TimeSpan WorkTime
		{
			get;
			private set;
		}

		public bool IsTimeout
		{
			get;
			private set;
		}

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
	}

	public abstract class SequentialActionThread<T>
	{
		private System.Threading.Thread m_WorkerThread;
		/// <summary>
		/// The queue is supplied by the caller; dequeuing locks its ICollection.SyncRoot, so code
		/// adding items while the worker runs should lock the same object.
		/// </summary>
		private Queue<T> m_ItemQueue;
		/// <summary>
		/// Signalled when no worker is processing; Start resets it and the worker sets it again
		/// when the queue runs dry.
		/// </summary>
		private System.Threading.ManualResetEvent m_ThreadWaitHandle;
		/// <summary>
		/// Set only while a timed-out worker is being aborted, so the dying thread raises no extra
		/// event and leaves the wait handle unsignalled.
		/// </summary>
		private bool m_IsAborting = false;
		private bool m_IsActionRunning = false;
		private object m_TimeoutMarker = new object();
		private object m_CurrentItemSyncRoot = new object();

		public SequentialActionThread(Queue<T> itemQueue)
		{
			m_ItemQueue = itemQueue;
			m_WorkerThread = new System.Threading.Thread(this.WorkerCallback);
			m_ThreadWaitHandle = new System.Threading.ManualResetEvent(true);
		}

		private T GetNextItem()
		{
			// Returns default(T) when the queue is empty, which ends the worker loop.
			T item = default(T);
			lock (((System.Collections.ICollection)m_ItemQueue).SyncRoot)
			{
				if (m_ItemQueue.Count > 0)
				{
					item = m_ItemQueue.Dequeue();
				}
			}

			return item;
		}

		private void WorkerCallback(Object state)
		{
			try
			{
				lock (m_CurrentItemSyncRoot)
				{
					CurrentItem = this.GetNextItem();
				}
				while (CurrentItem != null)
				{
					try
					{
						DateTime startTime = DateTime.Now;
						// The start time is kept for AbortCurrentActionIfTimeout to measure how
						// long the item has run.
						CurrentActionStartTime = startTime;
						m_IsActionRunning = true;
						Exception error = null;
						try
						{
							this.DoAction(CurrentItem);
						}
						catch (Exception ex)
						{
							error = ex;
						}
						DateTime endTime = DateTime.Now;
						// Past this point the item no longer times out, so its finished or error
						// event is the only one raised.
						lock (m_CurrentItemSyncRoot)
						{
							m_IsActionRunning = false;
						}

						// One event per item: the elapsed time on success, or the caught exception
						// if DoAction threw.
						this.OnActionFinished(error == null ? new ActionFinishedEventArgs<T>(CurrentItem, endTime - startTime) : new ActionFinishedEventArgs<T>(CurrentItem, error));
					}
					catch (Exception ex)
					{
						// Reached when the thread is aborted outside DoAction's own catch; during
						// a timeout abort the timeout event has already been raised, so none is
						// raised here.
						if (m_IsAborting == false)
						{
							this.OnActionFinished(new ActionFinishedEventArgs<T>(CurrentItem, ex));
						}
					}

					lock (m_CurrentItemSyncRoot)
					{
						CurrentItem = this.GetNextItem();
					}
				}
			}
			finally
			{
				// After an abort the handle stays reset, because the replacement thread will set
				// it when it finishes the queue.
				if (m_IsAborting == false)
				{
					m_ThreadWaitHandle.Set();
				}
			}
		}

		public void Start()
		{
			// Resetting before starting means a Wait called right after Start blocks until the
			// work is done.
			m_ThreadWaitHandle.Reset();
			m_WorkerThread.Start();
		}

		public event ActionFinishedEventHandler<T> ActionFinished;

		protected void OnActionFinished(ActionFinishedEventArgs<T> e)
		{
			if (this.ActionFinished != null)
			{
				this.ActionFinished.Invoke(this, e);
			}
		}

		public void Wait()
		{
			m_ThreadWaitHandle.WaitOne();
		}

		protected abstract void DoAction(T item);

		private DateTime CurrentActionStartTime
		{
			get;
			set;
		}

		private T CurrentItem
		{
			get;
			set;
		}

		/// <summary>
		/// Example: with a 30 second timeout, an item running for 45 seconds is reported with
		/// IsTimeout true and its worker is aborted; one running for 20 seconds, or no running
		/// item, leaves everything unchanged.
		/// </summary>
		public void AbortCurrentActionIfTimeout(TimeSpan timeout)
		{
			lock (m_CurrentItemSyncRoot)
			{
				if (CurrentItem == null || m_IsActionRunning == false || DateTime.Now - CurrentActionStartTime <= timeout)
				{
					return;
				}
				m_IsAborting = true;

				this.OnActionFinished(new ActionFinishedEventArgs<T>(CurrentItem, true));

				m_WorkerThread.Abort(m_TimeoutMarker);
				// Holding the lock while joining keeps the worker from picking its next item until
				// it has ended.
				m_WorkerThread.Join();

				m_IsAborting = false;
				// The timed-out item was already dequeued, so the new worker starts with the next
				// one.
				m_WorkerThread = new System.Threading.Thread(this.WorkerCallback);
				m_WorkerThread.Start();
			}
		}
	}
}
