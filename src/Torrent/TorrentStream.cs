/*
 * Runs torrent downloads on one background thread. It takes fetch jobs from the download manager
 * one at a time and hands each URL to the shared BTDownloader instance. It then polls progress
 * once a second until the byte count reaches the total size, no new bytes arrive for the policy
 * timeout, disk space runs out, or a stop is requested. Progress, completion and interruption go
 * to the job's UpdateService, and the torrent is removed from the downloader when each job ends.
 * Start launches the thread; Stop sets the shared stop flag, then aborts and joins the thread, and
 * the job in flight is reported as cancelled.
 */
using System;
using System.IO;
using log4net;
using Melsatia.Api;
using Melsatia.Api.Model;
using Melsatia.Utilities;
using System.Threading;

namespace Melsatia.Update.Torrent
{
    internal class TorrentStream : IDownloadStream
    {
        protected IDownloadManager m_downloadManager = null;
        protected TorrentPolicy m_policy = null;
        /// <summary>
        /// Stall timeout in milliseconds, copied into each job's policy; the polling loop divides
        /// it by 1000, so 120000 allows 120 one-second polls in a row with no new bytes.
        /// </summary>
        protected int m_TimeOut = 120000;
        protected Thread m_fetcherThread = null;
        /// <summary>
        /// Shared by the worker thread and Stop: StopRequested ends both the job loop and the
        /// polling loop.
        /// </summary>
        protected SafeStop m_safeStop = new SafeStop();
        protected IFetchInfo m_fetchJob = null;
        /// <summary>
        /// Set to ABORTED at the start of every job and to LOWSTORAGE only by the disk check, so
        /// the general catch can report which failure ended the job.
        /// </summary>
        protected DownloadStatus m_errorStatus = DownloadStatus.ABORTED;
        protected static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public TorrentStream(IDownloadManager downloadManager)
        {
            m_downloadManager = downloadManager;
        }

        public void Start()
        {
            m_fetcherThread = new Thread(DownloadThread);
            m_fetcherThread.Name = "TorrentDownloadThread";
            // A background thread does not keep the process alive at exit.
            m_fetcherThread.IsBackground = true;
            m_fetcherThread.Start();
        }

        private void DownloadThread()
        {
            IFetchInfo fetch = null;

            try
            {
                // Jobs run one after another; the loop ends when Dequeue returns null, or when a
                // stop was requested during the job just finished.
                do
                {
                    fetch = m_downloadManager.Dequeue();
                    
                    if (fetch != null)
                    {
                        // Setting the current job under the same lock Stop takes lets Stop read
                        // m_fetchJob without racing this thread.
                        lock (this)
                        {
                            m_fetchJob = fetch;
                        }
                        //Handle
                        HandleFetchRequest(fetch);
                        //Done
                        lock (this)
                        {
                            m_fetchJob = null;
                        }
                    }
                } while (fetch != null && !m_safeStop.StopRequested);
            }
            catch (ThreadAbortException tae)
            {
                LOG.Error("Torrent download thread aborted", tae);
            }
        }

        public void Stop(bool hardStop)
        {
            m_safeStop.StopRequested = true;

            lock (this)
            {
                if (m_fetcherThread != null)
                {
                    try
                    {
                        if (m_fetcherThread.IsAlive)
                        {
                            // A soft stop only logs whether stopping and cancelling are possible;
                            // both kinds of stop go on to abort the thread.
                            if (!hardStop)
                            {
                                LOG.Info("Soft Stop of torrent");
                                if (this.CanStop)
                                {
                                    LOG.Info("Torrent download can be stopped");
                                }

                                if (m_fetchJob != null && m_fetchJob.UpdateService.CanCancel)
                                {
                                    LOG.Info("Corresponding update service can be cancelled");
                                }
                            }
                            
                            //Even here we have to hard stop because we are in the middle of a sync download.
                            LOG.Info("Aborting torrent");
                            // Abort raises ThreadAbortException in the worker; HandleFetchRequest
                            // reports the job as cancelled and rethrows, and DownloadThread logs
                            // it. Join then waits at most 5 seconds.
                            m_fetcherThread.Abort();
                            m_fetcherThread.Join(5000);
                        }
                        else
                        {
                            LOG.Info("Torrent download thread has died");
                        }
                    }
                    catch (Exception)
                    { 
                    }
                    finally
                    {
                        // The reference is cleared only once the thread has ended, so if the
                        // 5-second join ran out, a later Stop can try again.
                        if (!m_fetcherThread.IsAlive)
                        { 
                            m_fetcherThread = null;
                        }
                    }
                }               
            }
        }

        public bool CanStop
        {
            get
            {
                return m_safeStop.CanStop;
            }
            set
            {
                m_safeStop.CanStop = value;
            }
        }

        public virtual void HandleFetchRequest(IFetchInfo fetchJob)
        {
            int torid = -1;
            string TorrentURL = String.Empty;
            TorrentDownloadInfo downloadInfo = new TorrentDownloadInfo();
            // Reset for each job because the field outlives a single job.
            m_errorStatus = DownloadStatus.ABORTED;

            try
            {
                downloadInfo.Url = fetchJob.Url;
                downloadInfo.Status = DownloadStatus.INACTIVE;
                // Attached before DownloadStarted, so listeners already see the URL and the
                // INACTIVE status.
                fetchJob.FetchData.DownloadInfo = downloadInfo;

                m_policy = new TorrentPolicy(fetchJob.SubscriptionId);
                m_policy.TimeOut = m_TimeOut;

                //notify
                fetchJob.UpdateService.DownloadStarted(fetchJob);

                
                if (!Directory.Exists(m_policy.CachePath))
                {
                    Directory.CreateDirectory(m_policy.CachePath);
                }

                TorrentURL = fetchJob.Url.AbsoluteUri;                
                torid = P2P.BTDownloader.Instance.getTorrent(TorrentURL, m_policy.CachePath);

                LOG.Info("Starting torrent download for: " + TorrentURL + ", ID: " + torid); 
                
                // An id of -1 is treated as failure; it also tells RemoveTorrent that there is
                // nothing to remove.
                if (torid == -1)
                {
                    throw new Exception("Couldn't fetch torrent");
                }

                P2P.BTDownloadInfo info = null;
                Thread.Sleep(1000);

                try
                {
                    info = P2P.BTDownloader.Instance.info(torid);
                }
                catch (P2P.BTDownloaderException ex)
                {
                    LOG.Error(ex);
                    throw ex;
                }
                
                downloadInfo.ContentLength = info.totalsize;
                downloadInfo.TorrentID = torid; 
                int seconds = 0;
                downloadInfo.Status = DownloadStatus.INPROGRESS;

                // Stall tracking: seconds counts polls in a row in which gotbytes did not change,
                // and any change resets it to 0.
                long lastSize = info.gotbytes;
                do
                {
                    Thread.Sleep(1000);
                    info = P2P.BTDownloader.Instance.info(torid);

                    // Checked on every poll; LOWSTORAGE is set before throwing so the general
                    // catch reports it instead of ABORTED.
                    if (!Utils.CheckFreeStorageOnMelsatiaDataDrive(0, m_policy.CachePath))
                    {
                        m_errorStatus = DownloadStatus.LOWSTORAGE;
                        throw new Exception("Insufficient disk space");
                    }

                    if (lastSize == info.gotbytes)
                    {
                        seconds++;
                    }
                    else
                    {
                        seconds = 0;
                    }

                    // With the default policy timeout of 120000, the 120th unchanged poll in a row
                    // throws here.
                    if (seconds == m_policy.TimeOut/1000)
                    {
                        downloadInfo.Status = DownloadStatus.ABORTED;
                        throw new Exception("Download Timed Out");
                    }

                    downloadInfo.BytesRead = info.gotbytes;

                    //Notify Progress if info has changed
                    if (lastSize != info.gotbytes)
                    {
                        // Progress is sent only when bytes changed; lastSize is updated afterwards
                        // so the next stall check compares against the newest count.
                        fetchJob.UpdateService.DownloadProgress(fetchJob);
                        lastSize = info.gotbytes;
                    }
                }
                while (lastSize < info.totalsize && !m_safeStop.StopRequested);

                // Runs whether the loop ended on completion or on a stop request; Status becomes
                // TERMINATED in both cases, but DownloadCompleted is sent only when no stop was
                // requested.
                fetchJob.UpdateService.DownloadProgress(fetchJob);
                downloadInfo.Destination = info.file;
                downloadInfo.Status = DownloadStatus.TERMINATED;

                if (!m_safeStop.StopRequested)
                {
                    LOG.Info("Completed torrent download for: " + TorrentURL); 
                    fetchJob.UpdateService.DownloadCompleted(fetchJob);
                }
            }
            catch (ThreadAbortException tae)
            {
                // The abort can arrive before the download info was attached to the job, so an
                // empty one is created to carry the CANCELLED status.
                if (fetchJob.FetchData.DownloadInfo == null)
                {
                    fetchJob.FetchData.DownloadInfo = new TorrentDownloadInfo();
                }

                fetchJob.FetchData.DownloadInfo.Status = DownloadStatus.CANCELLED;
                fetchJob.FetchData.DownloadInfo.Error = tae;
                fetchJob.UpdateService.DownloadInterrupted(fetchJob);

                // Rethrown so that DownloadThread's handler logs the abort.
                throw tae;
            }
            catch (Exception e)
            {
                LOG.Error("Error in torrent download for: " + TorrentURL, e); 
                // LOWSTORAGE when this job's disk check failed; otherwise ABORTED, as set when the
                // job began.
                fetchJob.FetchData.DownloadInfo.Status = m_errorStatus;
                fetchJob.FetchData.DownloadInfo.Error = e;
                fetchJob.UpdateService.DownloadInterrupted(fetchJob);
            }
            finally 
            {
                // Runs after success, failure and abort alike; torid is still -1 if getTorrent was
                // never reached or failed, and then nothing is removed.
                RemoveTorrent(torid);
            }
        }

        /// <summary>
        /// Exceptions from removal are swallowed, so this cleanup in the finally block cannot
        /// replace the job's own outcome or exception.
        /// </summary>
        private void RemoveTorrent(int id)
        {
            if (id != -1)
            {
                try
                {
                    P2P.BTDownloader.Instance.remove(id);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
