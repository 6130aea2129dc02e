/*
 * Serves a shared fetch queue with a fixed pool of HTTP stream workers, each constructed with this
 * manager. Initialize reads the worker count from HttpPolicy and starts that many HttpStream or
 * HttpChunkedStream workers, chosen by the fetch type. Dequeue blocks on the queue until an item
 * arrives or exitProcess is set. CancelDownloads soft-stops the workers and keeps them, while
 * Dispose hard-stops them and drops them; streamLock keeps both from overlapping Initialize.
 */
using System;
using System.Threading;

using log4net;

namespace Melsatia.Update.Http
{
    public class HttpManager : BufferedQueueDownloadManager
    {
        protected static readonly ILog LOG = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region Private Members
        private HttpStream[] m_httpStream;
        private int m_iNumOfThreads;
        /// <summary>
        /// It guards m_httpStream and its entries; the queue itself is locked separately on
        /// fetchQueue.
        /// </summary>
        private object streamLock = new object();
        #endregion

        public override void Initialize(IFetchType fetchType)
        {
            _fetchType = fetchType;

            HttpPolicy policy = new HttpPolicy(string.Empty);
            // A count of 3 gives an array of three streams, each started before the next is built.
            // A count of 0 creates no workers. A negative count makes the array allocation throw,
            // so the factory returns null.
            m_iNumOfThreads = policy.NoOfThreads;
            lock (streamLock)
            {
                if (_fetchType.isEquals(new HttpFetchType()))
                {
                    m_httpStream = new HttpStream[m_iNumOfThreads];
                    for (int iCount = 0; iCount < m_iNumOfThreads; iCount++)
                    {
                        m_httpStream[iCount] = new HttpStream(this);
                        m_httpStream[iCount].Start();
                    }

                }
                else if (_fetchType.isEquals(new HttpChunkedFetchType()))
                {
                    // HttpChunkedStream objects fit in the HttpStream[] field because that class
                    // derives from HttpStream, so the later loops handle both kinds alike.
                    m_httpStream = new HttpChunkedStream[m_iNumOfThreads];
                    for (int iCount = 0; iCount < m_iNumOfThreads; iCount++)
                    {
                        m_httpStream[iCount] = new HttpChunkedStream(this);
                        m_httpStream[iCount].Start();
                    }
                }
                else
                {
                    LOG.Error(String.Format("Fetch type {0} not supported", fetchType.ToString()));
                    // The exception is thrown after logging; DownloadManagerFactory catches it and
                    // returns null.
                    throw new Exception("Undefined Fetchtype");
                }
            }
        }

        public override void Dispose()
        {
            lock (streamLock)
            {
                // The null check lets Dispose run before Initialize, or a second time, without
                // indexing a missing array.
                for (int iCount = 0; null != m_httpStream && iCount < m_iNumOfThreads; iCount++)
                {
                    if (null != m_httpStream[iCount])
                    {
                        // Disposal passes hardStop true and then clears the slot, whereas
                        // CancelDownloads uses false and keeps the worker.
                        m_httpStream[iCount].Stop(true);
                        m_httpStream[iCount] = null;
                    }
                }
                m_httpStream = null;
            }
            base.Dispose();
        }

        public override void CancelDownloads()
        {
            // The base queue is cancelled first; then each live worker gets a soft stop and stays
            // in the array for reuse.
            base.CancelDownloads();

            lock(streamLock)
            {
                for (int iCount = 0; null != m_httpStream && iCount< m_iNumOfThreads; iCount++)
                {
                    if (null != m_httpStream[iCount])
                    {
                        m_httpStream[iCount].Stop (false);                        
                    }
                }
            }
        }

        public override IFetchInfo Dequeue()
        {
            IFetchInfo fetchInfo = null;
            while (fetchInfo == null)
            {
                lock (fetchQueue)
                {
                    if (fetchQueue.Count > 0)
                    {
                        fetchInfo = fetchQueue.Dequeue() as IFetchInfo;
                    }
                    else
                    {
                        fetchInfo = null;
                    }

                    if (fetchInfo == null)
                    {
                        // Monitor.Wait releases fetchQueue until another thread pulses it, then
                        // takes the lock again; the loop re-checks the count after each wake.
                        Monitor.Wait(fetchQueue);
                    }
                    // This is checked under the lock on each pass, so once exitProcess is set the
                    // caller returns null, even if it had just taken an item.
                    if (exitProcess)
                    {
                        fetchInfo = null;
                        break;
                    }
                }
            }
            return fetchInfo;
        }

        public override IFetchType FetchType
        {
            get { return _fetchType; }
        }
    }
}
