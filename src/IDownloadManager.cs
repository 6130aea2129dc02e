/*
 * This is the contract for a queue-fed download manager; DownloadManagerFactory calls Initialize
 * before handing one out, and HttpManager's Dequeue blocks.
 */
using Melsatia.Update.Http;


namespace Melsatia.Update
{
    public interface IDownloadManager
    {
        void Initialize(IFetchType fetchType);

        void Dispose();

        void AddToFetchQueue(IFetchInfo fetchInfo);

        void CancelDownloads();

        IFetchInfo Dequeue();

        IFetchType FetchType { get; }
    }
}
