using System;

namespace Melsatia.Update.Torrent
{
    [Serializable]
    public class TorrentFetchType : IFetchType
    {
        /// <summary>
        /// True for any TorrentFetchType; null gives false.
        /// </summary>
        public bool isEquals(IFetchType type)
        {
            TorrentFetchType torrentType = type as TorrentFetchType;
            if (torrentType != null)
                return true;

            return false;
        }
    }
}
