/*
 * Holds the mutable progress and result of one torrent download. It carries the IDownloadInfo
 * fields plus a TorrentInfo from the BitTorrent library. Unlike HttpDownloadInfo, it has no
 * Serializable attribute and no headers or byte buffer.
 */
using System;

using Melsatia.Update;
using BitTorrent;

namespace Melsatia.Update.Torrent
{
    public class TorrentDownloadInfo : IDownloadInfo
    {
        private Uri m_strSourceUrl;
        /// <summary>
        /// Unset fields keep their defaults: Status starts as INACTIVE, sizes as 0, and the URLs,
        /// Error, Destination and Info as null.
        /// </summary>
        private DownloadStatus m_objDownloadStatus;
        private long m_intContentLength;

        private long m_intBytesRead;
        private Uri m_UriResponseUri;

        private Exception m_Error;
        private string m_strDestination;

        private TorrentInfo m_info;

        #region accessors
        public Uri Url
        {
            get { return m_strSourceUrl; }
            set { m_strSourceUrl = value; }
        }
        public DownloadStatus Status
        {
            get { return m_objDownloadStatus; }
            set { m_objDownloadStatus = value; }
        }
        public long ContentLength
        {
            get { return m_intContentLength; }
            set { m_intContentLength = value; }
        }
        public long BytesRead
        {
            get { return m_intBytesRead; }
            set { m_intBytesRead = value; }
        }
        public Uri ResponseUrl
        {
            get { return m_UriResponseUri; }
            set { m_UriResponseUri = value; }
        }
        public Exception Error
        {
            get { return m_Error; }
            set { m_Error = value; }
        }
        public string Destination
        {
            get { return m_strDestination; }
            set { m_strDestination = value; }
        }

        /// <summary>
        /// It is reachable only through this concrete type, not through IDownloadInfo.
        /// </summary>
        public TorrentInfo Info
        {
            get { return m_info; }
            set { m_info = value; }
        }
        #endregion
    }
}
