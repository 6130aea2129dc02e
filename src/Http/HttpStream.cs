/*
 * Runs a background thread that takes jobs from the manager's Dequeue and downloads each body into
 * memory. Each download is guarded by a one-shot timer that aborts the request if a response or a
 * read stalls. For each job it attaches a new HttpDownloadInfo to the fetch and reports
 * DownloadStarted, then DownloadProgress after each chunk, and finally DownloadCompleted or
 * DownloadInterrupted. Start must run before any job is taken. Stop runs on another thread and
 * talks to the worker only through SafeStop and the thread itself. The response and timer fields
 * belong to the worker's current job.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;

using log4net;

using Melsatia.Utilities;

namespace Melsatia.Update.Http
{
    /// <summary>
    /// Plain HTTP worker: one background thread that takes jobs from the manager and reads each
    /// body into memory. HttpChunkedStream derives from it to download into the cache instead.
    /// </summary>
    internal class HttpStream : IDownloadStream
    {
        protected static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        protected IDownloadManager m_downloadManager = null;
        protected HttpWebResponse m_httpWebResponse = null;
        /// <summary>
        /// This status is used for any failure other than a thread abort. It is protected and
        /// writable, so derived classes can change it.
        /// </summary>
        protected DownloadStatus m_errorStatus = DownloadStatus.ABORTED;
        /// <summary>
        /// This is shared with Stop, which runs on another thread. CanStop goes through it.
        /// </summary>
        protected SafeStop m_safeStop = new SafeStop();
        protected Thread m_fetcherThread = null;
        /// <summary>
        /// At most one timer is alive, because EnableTimer disposes the previous one first.
        /// </summary>
        private Timer m_timer = null;
        /// <summary>
        /// Milliseconds, read once at construction and used for every request and read.
        /// </summary>
        private int m_TimeOut;

        public HttpStream(IDownloadManager downloadManager)
        {
            m_downloadManager = downloadManager;
            m_TimeOut = new HttpPolicy(string.Empty).TimeOut;
        }

        /// <summary>
        /// Names the thread and prefixes log lines. A derived class overrides it to tell the two
        /// workers apart.
        /// </summary>
        protected virtual string Name
        {   get { return "Http"; }   }

        public void Start()
        {
            m_fetcherThread = new Thread(DownloadThread);
            m_fetcherThread.Name = Name + "DownloadThread";
            // A background thread does not keep the process alive after Main returns.
            m_fetcherThread.IsBackground = true;
            m_fetcherThread.Start();
        }

        /// <summary>
        /// Takes jobs one at a time until Dequeue returns null or a stop is requested between jobs.
        /// </summary>
        private void DownloadThread()
        {
            IFetchInfo fetch = null;
            try
            {
                do
                {
                    // Dequeue may block until a job arrives. A null from Dequeue ends the loop.
                    // The stop flag is checked only between jobs, so a running job finishes unless
                    // the thread is aborted.
                    fetch = m_downloadManager.Dequeue();
                    if (fetch != null)
                    {
                        HandleFetchRequest(fetch);
                    }
                } while (fetch != null && !m_safeStop.StopRequested);
            }
            catch (ThreadAbortException)
            {
                // The abort exception is raised again when this catch ends, so the thread still
                // ends. HandleFetchRequest has already reported the job as CANCELLED.
                LOG.Info(Name + " download thread aborted");
            }
        }

        /// <summary>
        /// Asks the loop to stop. A hard stop aborts the thread; a soft stop aborts it only while
        /// CanStop is true, so a file write is never cut.
        /// </summary>
        public void Stop(bool hardStop)
        {
            // The flag is set before anything else, so the loop ends after its current job even
            // when no abort follows.
            m_safeStop.StopRequested = true;

            lock (this)
            {
                if (m_fetcherThread != null && m_fetcherThread.IsAlive)
                {
                    if (hardStop || CanStop)
                    {
                        m_fetcherThread.Abort();
                    }
                    // This waits at most 5 seconds. On a soft stop while CanStop is false, the job
                    // may outlast that, and Stop returns with the thread still running.
                    m_fetcherThread.Join(5000);
                }
            }
        }

        public bool CanStop
        {
            get { return m_safeStop.CanStop; }
            set { m_safeStop.CanStop = value; }
        }

        /// <summary>
        /// Aborts the request when the policy's TimeOut passes before DisableTimer.
        /// </summary>
        protected void EnableTimer(HttpWebRequest request)
        {
            DisableTimer();
            // With a period of Timeout.Infinite the timer fires once, on a thread-pool thread.
            // Aborting the request makes a pending GetResponse or Read throw a WebException, which
            // the general catch turns into m_errorStatus.
            m_timer = new Timer(new TimerCallback(TimeOut), request, m_TimeOut, Timeout.Infinite);
        }

        protected void DisableTimer()
        {
            if (m_timer != null)
            {
                m_timer.Dispose();
                m_timer = null;
            }
        }

        private static void TimeOut(object request)
        {
            ((HttpWebRequest) request).Abort();
        }

        public virtual void HandleFetchRequest(IFetchInfo fetchInfo)
        {
            HttpDownloadInfo downInfo = null;

            try
            {
                downInfo = new HttpDownloadInfo();
                downInfo.Url = fetchInfo.Url;
                downInfo.Status = DownloadStatus.INACTIVE;
                // The info is attached before any network call. The general catch below relies on
                // a non-null DownloadInfo, and DownloadStarted can read it.
                fetchInfo.FetchData.DownloadInfo = downInfo;
                fetchInfo.UpdateService.DownloadStarted(fetchInfo);

                LOG.Info("Starting http download for: " + fetchInfo.Url.AbsoluteUri);
                DownloadRequest dRequest = DownloadRequest.Create(fetchInfo.Url.AbsoluteUri);
                EnableTimer(dRequest.Request);
                m_httpWebResponse = (HttpWebResponse) dRequest.Request.GetResponse();
                // The timer guards only the wait for the headers.
                DisableTimer();

                downInfo.Headers = m_httpWebResponse.Headers;
                // ContentLength is -1 when the server sent no length.
                downInfo.ContentLength = m_httpWebResponse.ContentLength;
                downInfo.ResponseUrl = m_httpWebResponse.ResponseUri;
                downInfo.Status = DownloadStatus.INPROGRESS;

                MemoryStream body = new MemoryStream();
                byte[] buffer = new byte[64 * 1024];
                int n = 0;
                Stream stream = m_httpWebResponse.GetResponseStream();
                do
                {
                    // The timer is re-armed for each read, so TimeOut limits a single stall, not
                    // the whole download. A slow download that keeps receiving data within each
                    // interval is never aborted.
                    EnableTimer(dRequest.Request);
                    n = stream.Read(buffer, 0, buffer.Length);
                    DisableTimer();
                    if (n > 0)
                    {
                        body.Write(buffer, 0, n);
                        // Each read gives at most 64 KiB. A 150000-byte body therefore gives at
                        // least three reads and three progress calls.
                        downInfo.BytesRead += n;
                        fetchInfo.UpdateService.DownloadProgress(fetchInfo);
                    }
                } while (n > 0);
                // The response is closed before the completion callback, so the caller wakes with
                // no connection held.
                CloseResponse();

                downInfo.Bytes = body.ToArray();
                downInfo.Status = DownloadStatus.TERMINATED;
                LOG.Info("Completed http download for: " + fetchInfo.Url.AbsoluteUri);
                fetchInfo.UpdateService.DownloadCompleted(fetchInfo);
            }
            catch (ThreadAbortException e)
            {
                // CloseResponse also disposes a pending timer, so it cannot abort a later request.
                CloseResponse();
                // The abort may land before DownloadInfo was attached, so a fresh one is made for
                // the callback.
                if (fetchInfo.FetchData.DownloadInfo == null)
                {
                    fetchInfo.FetchData.DownloadInfo = new HttpDownloadInfo();
                }
                fetchInfo.FetchData.DownloadInfo.Status = DownloadStatus.CANCELLED;
                fetchInfo.FetchData.DownloadInfo.Error = e;
                fetchInfo.UpdateService.DownloadInterrupted(fetchInfo);
                // Passing the abort up lets DownloadThread log it and end.
                throw e;
            }
            catch (Exception e)
            {
                // Nothing is thrown from here, so the loop goes on to the next job.
                LOG.Error("Error in http download for: " + fetchInfo.Url.AbsoluteUri, e);
                CloseResponse();
                fetchInfo.FetchData.DownloadInfo.Status = m_errorStatus;
                fetchInfo.FetchData.DownloadInfo.Error = e;
                fetchInfo.UpdateService.DownloadInterrupted(fetchInfo);
            }
        }

        /// <summary>
        /// Errors from Close are ignored so cleanup never replaces the original failure. Nulling
        /// the field makes a second call harmless.
        /// </summary>
        private void CloseResponse()
        {
            DisableTimer();
            if (m_httpWebResponse != null)
            {
                try
                {
                    m_httpWebResponse.Close();
                }
                catch (Exception)
                { }
                m_httpWebResponse = null;
            }
        }
    }
}
