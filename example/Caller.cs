/*
 * Prints the download callbacks to the console, keeps their names in Calls, and gives the main
 * thread a signal it can block on. The worker thread that runs a download calls these methods, so
 * Record takes a lock and the end event is a ManualResetEvent. FetchInfo and FetchData only carry
 * one job: the caller fills in the URL, fetch type and service. The stream then attaches its
 * DownloadInfo to the fresh FetchData, and the callbacks and the caller read it from there.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Melsatia.Update.Example
{
    /// <summary>
    /// The caller's update service: prints each callback, keeps their names in Calls and lets
    /// the program wait until a download has ended.
    /// </summary>
    public class ConsoleUpdateService : IUpdateService
    {
        /// <summary>
        /// This event is never reset. Once either end callback has set it, WaitForEnd returns true
        /// at once on every later call, so one service marks the end of one download.
        /// </summary>
        private ManualResetEvent m_ended = new ManualResetEvent(false);

        /// <summary>
        /// Record adds to this list under a lock on the list itself, because the callbacks run on
        /// the download thread. A reader on another thread has to take the same lock.
        /// </summary>
        public readonly List<string> Calls = new List<string>();

        public bool CanCancel { get; set; }

        public string ServiceID
        {
            get { return "Melsatia.Example"; }
        }

        /// <summary>
        /// True when a download completed or was interrupted within the time.
        /// </summary>
        public bool WaitForEnd(int milliseconds)
        {
            // With Timeout.Infinite (-1), this blocks until the event is set. With a finite time,
            // false means the time ran out first.
            return m_ended.WaitOne(milliseconds);
        }

        public void DownloadStarted(IFetchInfo fetchInfo)
        {
            Record("started", fetchInfo.Url.ToString());
        }

        public void DownloadProgress(IFetchInfo fetchInfo)
        {
            IDownloadInfo info = fetchInfo.FetchData.DownloadInfo;
            // ContentLength is -1 when the response gave no length, so this can print, for
            // example, "65536 of -1".
            Record("progress", info.BytesRead + " of " + info.ContentLength);
        }

        public void DownloadCompleted(IFetchInfo fetchInfo)
        {
            IDownloadInfo info = fetchInfo.FetchData.DownloadInfo;
            // The as-cast gives null for any info that is not an HttpDownloadInfo. The Bytes
            // branch below therefore relies on a null Destination coming only from the HTTP kind.
            Http.HttpDownloadInfo httpInfo = info as Http.HttpDownloadInfo;
            // ?? binds looser than +, so the right side is (Bytes.Length + " bytes"). A 5120-byte
            // body with no Destination prints "completed: TERMINATED 5120 bytes".
            Record("completed", info.Status + " " + (info.Destination ?? httpInfo.Bytes.Length + " bytes"));
            // The event is set only after the line is printed and the stream has marked the status
            // final, so Main reads a finished DownloadInfo when it wakes.
            m_ended.Set();
        }

        public void DownloadInterrupted(IFetchInfo fetchInfo)
        {
            IDownloadInfo info = fetchInfo.FetchData.DownloadInfo;
            // A null Error prints just the status and a space.
            Record("interrupted", info.Status + " " + (info.Error == null ? "" : info.Error.Message));
            m_ended.Set();
        }

        /// <summary>
        /// Accepts every size, so no size limit is applied to the download.
        /// </summary>
        public bool DownloadSizeInLimits(long expectedSize, object fetchObj)
        {
            return true;
        }

        private void Record(string call, string text)
        {
            lock (Calls)
                Calls.Add(call);
            Console.WriteLine(call + ": " + text);
        }

        /// <summary>
        /// These IUpdateService members do nothing here. The example drives the download through
        /// the manager, not through these calls.
        /// </summary>
        public void Initialize() { }
        public void Dispose() { }
        public void StartUpdate(string subId, UpdateType type) { }
        public void CancelUpdate(string subId) { }
        public void CancelUpdates() { }
    }

    public class FetchData : IFetchData
    {
        public IDownloadInfo DownloadInfo { get; set; }
    }

    public class FetchInfo : IFetchInfo
    {
        /// <summary>
        /// FetchData is created empty so the stream can attach its DownloadInfo. FallbackUrls stays
        /// null until the caller sets it.
        /// </summary>
        public FetchInfo(Uri url, IFetchType fetchType, IUpdateService updateService)
        {
            Url = url;
            FetchType = fetchType;
            UpdateService = updateService;
            FetchData = new FetchData();
            SubscriptionId = string.Empty;
        }

        public Uri Url { get; set; }
        public IUpdateService UpdateService { get; set; }
        public IFetchData FetchData { get; set; }
        public IFetchType FetchType { get; set; }
        public string SubscriptionId { get; set; }
        public int FileSizeLimit { get; set; }
        public long TotalSizeLimit { get; set; }
        public string FileType { get; set; }
        public string[] FallbackUrls { get; set; }
        public int CurrentDepth { get; set; }
    }
}
