using System;
using System.Collections;
using System.Threading;

using log4net;

namespace Melsatia.Update
{
    /// <summary>
    /// Base of the download managers: holds the fetch queue that the managers' Dequeue waits on.
    /// </summary>
    public abstract class BufferedQueueDownloadManager : IDownloadManager
    {
        protected static readonly ILog LOG = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        protected Queue fetchQueue = new Queue();
        /// <summary>
        /// Set by Dispose; Dequeue returns null once it is set.
        /// </summary>
        protected volatile bool exitProcess = false;
        protected IFetchType _fetchType;

        public abstract void Initialize(IFetchType fetchType);

        public abstract IFetchInfo Dequeue();

        public abstract IFetchType FetchType { get; }

        /// <summary>
        /// Enqueues under the queue's lock and wakes one waiting Dequeue.
        /// </summary>
        public virtual void AddToFetchQueue(IFetchInfo fetchInfo)
        {
            lock (fetchQueue)
            {
                fetchQueue.Enqueue(fetchInfo);
                Monitor.Pulse(fetchQueue);
            }
        }

        public virtual void CancelDownloads()
        {
            lock (fetchQueue)
            {
                fetchQueue.Clear();
            }
        }

        /// <summary>
        /// Empties the queue and wakes every waiter, so each Dequeue returns null.
        /// </summary>
        public virtual void Dispose()
        {
            lock (fetchQueue)
            {
                exitProcess = true;
                fetchQueue.Clear();
                Monitor.PulseAll(fetchQueue);
            }
        }
    }
}
