/*
 * DownloadManagerFactory implements this contract to turn a fetch type into an initialized
 * manager, or into null.
 */
using Melsatia.Update.Http;
using Melsatia.Update.Torrent;


namespace Melsatia.Update
{
    public interface IDownloadManagerFactory
    {
        IDownloadManager GetDownloadService(IFetchType fetchType);

        void RegisterDownloadManagers();
    }
}
