/*
 * Starts and cancels updates per subscription id and receives download callbacks, each given the
 * IFetchInfo it concerns.
 */
namespace Melsatia.Update
{
    public interface IUpdateService
    {
        void Initialize();
        void Dispose();

        void StartUpdate(string subId, UpdateType type);
        void CancelUpdate (string subId);
        void CancelUpdates ();

        bool CanCancel { get; set;  }

        string ServiceID { get; }

        void DownloadStarted (IFetchInfo fetchInfo);

        void DownloadProgress(IFetchInfo fetchInfo);

        void DownloadInterrupted(IFetchInfo fetchInfo);

        void DownloadCompleted(IFetchInfo fetchInfo);

        /// <summary>
        /// It takes the expected byte count as a long and the request as an untyped object.
        /// </summary>
        bool DownloadSizeInLimits(long expectedSize, object fetchObj);
    }
}
