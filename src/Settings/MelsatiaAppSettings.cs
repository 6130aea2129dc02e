using System;
using System.IO;
using System.Net;

namespace Melsatia.Settings
{
    /// <summary>
    /// Whether the torrent client may trade with peers and seed cached torrents.
    /// </summary>
    public enum P2PStateEnum
    {
        ON,
        OFF
    }

    /// <summary>
    /// Singleton holding the application settings that the download part reads.
    /// </summary>
    public class MelsatiaAppSettings
    {
        #region Private members

        private MelsatiaAppSettings() { }

        private static object m_lock = new Object();
        private static MelsatiaAppSettings _instance = null;

        /// <summary>
        /// The same root that DownloadPolicy uses for its caches.
        /// </summary>
        private string m_AbsDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Melsatia");

        /// <summary>
        /// Null means no proxy.
        /// </summary>
        private WebProxy m_Proxy = null;
        private P2PStateEnum m_P2PState = P2PStateEnum.ON;

        #endregion

        #region Public members

        public static MelsatiaAppSettings Instance
        {
            get
            {
                lock (m_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new MelsatiaAppSettings();
                    }
                }
                return _instance;
            }
        }

        public string AbsDataPath
        {
            get { return m_AbsDataPath; }
            set { m_AbsDataPath = value; }
        }

        public WebProxy Proxy
        {
            get { return m_Proxy; }
            set { m_Proxy = value; }
        }

        public P2PStateEnum P2PState
        {
            get { return m_P2PState; }
            set { m_P2PState = value; }
        }

        #endregion
    }
}
