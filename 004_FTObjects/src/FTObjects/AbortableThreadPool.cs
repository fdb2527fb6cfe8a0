/*
 * Keeps its own queue of work items in front of the .NET ThreadPool, so an item can be withdrawn
 * before it starts or aborted while it runs. QueueUserWorkItem adds a WorkItem to a shared linked
 * list and posts one generic HandleItem call to the ThreadPool. Each HandleItem call takes
 * whatever item is first in the list at that moment, not a particular one. A running item is kept
 * in a dictionary that maps it to its thread, and is removed from there in a finally block.
 * Cancel, AbortThread and ThreadExists check both collections under the one lock on the list. An
 * item moves between the two collections inside that lock, so it is never seen in both.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace FTObjects
{
    //present day versions of .net don't have support for removing items from the QueueUserWorkItem queue
    //this helper class was created to help address this limitation
    //items are removed from the queue using the AbortableThreadPool.Cancel method, as identified in the included functions below.
    public sealed class WorkItem
    {
        private readonly WaitCallback _callback;
        private readonly string _id;
        private readonly object _state;
        /// <summary>
        /// Execution context captured when the item was queued, so the callback runs with the
        /// caller's context and not the pool thread's.
        /// </summary>
        private readonly ExecutionContext _ctx;
        /// <summary>
        /// The constructor is internal, so code outside the assembly gets items only from
        /// AbortableThreadPool.QueueUserWorkItem.
        /// </summary>
        internal WorkItem(WaitCallback wc, object state, string id, ExecutionContext ctx)
        {
            _callback = wc;
            _state = state;
            _id = id;
            _ctx = ctx;
        }
        internal WaitCallback Callback
        {
            get
            {
                return _callback;
            }
        }
        internal string Id
        {
            get
            {
                return _id;
            }
        }
        internal object State
        {
            get
            {
                return _state;
            }
        }
        internal ExecutionContext Context
        {
            get
            {
                return _ctx;
            }
        }
    }

    /// <summary>
    /// The AbortableThreadPool class is a wrapper around the .net class System.Threading.ThreadPool. 
    /// </summary>
    public static class AbortableThreadPool
    {
        /// <summary>
        /// Items waiting to run, in first-in first-out order. This list is also the single lock
        /// object that guards both collections.
        /// </summary>
        static private LinkedList<WorkItem> _callbacks = new LinkedList<WorkItem>();
        /// <summary>
        /// Items that are running, each mapped to the pool thread running it. HandleItem moves an
        /// item here from _callbacks inside the same lock.
        /// </summary>
        static private Dictionary<WorkItem, Thread> _threads = new Dictionary<WorkItem, Thread>();
        
        public static WorkItem QueueUserWorkItem(WaitCallback callback, object state, string id)
        {
            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }
            // Captures the caller's context now, before the item is handed to another thread.
            WorkItem wi = new WorkItem(callback, state, id, ExecutionContext.Capture());
            lock (_callbacks)
            {
                _callbacks.AddLast(wi);
            }
            // HandleItem gets no item argument and takes the head of the list instead. When Cancel
            // has removed queued items, some of these posted callbacks find the list empty and do
            // nothing.
            ThreadPool.QueueUserWorkItem(HandleItem);
            return wi;
        }
        private static void HandleItem(object ignored)
        {
            WorkItem item = null;
            try
            {
                lock (_callbacks)
                {
                    if (_callbacks.Count > 0)
                    {
                        item = _callbacks.First.Value;
                        _callbacks.RemoveFirst();

                    }
                    // The list is empty when cancellations left fewer items than posted callbacks.
                    // The callback then exits, and the finally block skips the removal because
                    // item is still null.
                    if (item == null)
                    {
                        return;
                    }
                    // The item is recorded as running in the same lock block that dequeues it.
                    // Until it finishes, Cancel therefore finds it in exactly one of the two
                    // collections.
                    _threads.Add(item, Thread.CurrentThread);
                }
                // Runs the callback under the context captured at queue time. The anonymous method
                // uses the item local captured from the enclosing method.
                ExecutionContext.Run(item.Context, delegate(object ignored2)
                {
                    item.Callback(item.State);
                }, null);
            }
            finally
            {
                // Runs even if the callback throws or the thread is aborted, so a finished item
                // leaves _threads and Cancel then reports Completed. If Cancel already removed the
                // entry, Remove just returns false.
                lock(_callbacks)
                {
                    if (item != null)
                    {
                        _threads.Remove(item);
                    }
                }
            }
           
        }
        /// <summary>
        /// Queued means the item was removed before it started and will never run. Executing means
        /// it is running and allowAbort was false, so it is left alone. Aborted means Thread.Abort
        /// was called on its thread. Completed means it is in neither collection, which also covers
        /// an item never queued here.
        /// </summary>
        public static WorkItemStatus Cancel(WorkItem item, bool allowAbort)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            lock (_callbacks)
            {
                // WorkItem does not override Equals, so Find matches only this same instance.
                LinkedListNode<WorkItem> node = _callbacks.Find(item);
                if (node != null)
                {
                    _callbacks.Remove(node);
                    return WorkItemStatus.Queued;
                }
                else
                {
                    if (_threads.ContainsKey(item))
                    {
                        if (allowAbort)
                        {
                            // Abort is requested while this method holds the lock. The aborted
                            // thread's finally block in HandleItem waits for the lock before its
                            // own Remove, which then finds nothing to remove.
                            _threads[item].Abort();
                            _threads.Remove(item);
                            return WorkItemStatus.Aborted;
                        }
                        else
                        {
                            return WorkItemStatus.Executing;
                        }
                    }
                    else
                    {
                        return WorkItemStatus.Completed;
                    }
                }
            }
        }
        /// <summary>
        /// Searches queued items first, then running ones, and passes the first item with a
        /// matching id to Cancel with abort allowed. When ids repeat, only that first match is
        /// affected. An unknown id returns Completed.
        /// </summary>
        public static WorkItemStatus AbortThread(string threadId)
        {
            WorkItem wi = null;
            lock (_callbacks)
            {
                foreach (WorkItem item in _callbacks)
                {
                    if (item.Id == threadId)
                    {
                        wi = item;
                        break;
                    }
                }
                if (wi == null)
                {
                    foreach (WorkItem item in _threads.Keys)
                    {
                        if (item.Id == threadId)
                        {
                            wi = item;
                            break;
                        }
                    }
                }
            }
            // The lock is released before Cancel takes it again. The item may start or finish in
            // between, and Cancel reports the state it finds at that point.
            if (wi == null)
            {
                return WorkItemStatus.Completed;
            }
            else
            {
                return Cancel(wi, true);
            }
        }
        /// <summary>
        /// True while an item with this id is queued or running; false once it has finished or been
        /// cancelled.
        /// </summary>
        public static bool ThreadExists(string threadId)
        {
            lock (_callbacks)
            {
                foreach (WorkItem item in _callbacks)
                {
                    if (item.Id == threadId)
                    {
                        return true;
                    }
                }
                foreach (WorkItem item in _threads.Keys)
                {
                    if (item.Id == threadId)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
    

}
