/*
 * Maps a fetch type to a download manager. One shared factory builds an HttpManager for either
 * HTTP fetch type or a TorrentManager for torrents, then initializes it with that same fetch type.
 * Callers get null, not an exception, when the type is unknown or initialization throws, so every
 * result must be null-checked.
 */
using System;

using Melsatia.Update.Http;
using Melsatia.Update.Torrent;

namespace Melsatia.Update
{
    public class DownloadManagerFactory : IDownloadManagerFactory
    {

        #region Private members

        private DownloadManagerFactory() { }

        private static object m_lock = new Object();
        private static DownloadManagerFactory _instance = null;

        #endregion

        #region Public members

        public static DownloadManagerFactory Instance
        {
            get
            {
                // The lock is taken on every read, so threads reading Instance at the same moment
                // still share one factory.
                lock (m_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new DownloadManagerFactory();   
                    }
                }
                return _instance;
            }
        }

        public IDownloadManager GetDownloadService(IFetchType fetchType)
        {
            IDownloadManager downloadMgr = null;
            if (fetchType is HttpFetchType) 
            {
                downloadMgr = new HttpManager();
            } 
            else if (fetchType is HttpChunkedFetchType)
            {
                // This is the same manager class as for plain HTTP; HttpManager.Initialize tests
                // the fetch type again and starts HttpChunkedStream workers instead.
                downloadMgr = new HttpManager();
 
            }
            else if (fetchType is TorrentFetchType)
            {
                downloadMgr = new TorrentManager();
            }

            if (downloadMgr != null)
                try
                {
                    downloadMgr.Initialize(fetchType);
                } 
                catch (Exception)
                {
                    // Any exception from Initialize, such as HttpManager's for an unsupported
                    // type, is swallowed and reported as a null result.
                    downloadMgr = null;
                }
            return downloadMgr;
        }

        public void RegisterDownloadManagers()
        {

        }

        #endregion
    }
}
