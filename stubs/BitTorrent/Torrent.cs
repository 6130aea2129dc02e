// Stand-in for the outside BitTorrent client library, which no registry serves: see README.md.
using System;
using System.IO;
using System.Net;

namespace BitTorrent
{
    /// <summary>
    /// Entry points of the client: fetch a .torrent, seed a cached one, or download one's data.
    /// </summary>
    public class Torrent
    {
        /// <summary>
        /// Fetches the .torrent at the url, saves it in the folder under the url's last segment
        /// and returns it read.
        /// </summary>
        public static TorrentFile SaveTorrent(string url, string folder, WebProxy proxy)
        {
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(url);
            if (proxy != null)
                request.Proxy = proxy;
            MemoryStream data = new MemoryStream();
            using (WebResponse response = request.GetResponse())
            {
                response.GetResponseStream().CopyTo(data);
            }
            string path = Path.Combine(folder, url.Substring(url.LastIndexOf('/') + 1));
            byte[] bytes = data.ToArray();
            File.WriteAllBytes(path, bytes);
            return TorrentFile.Parse(bytes);
        }

        /// <summary>
        /// Seeds a cached torrent whose data file lies in the folder. This stand-in seeds whole
        /// data only: null when the .torrent can't be read or a piece does not match.
        /// </summary>
        public static TorrentInfo Download(string torrentPath, string folder, Parameters parameters)
        {
            TorrentInfo info;
            try
            {
                info = new TorrentInfo(TorrentFile.Read(torrentPath), folder, parameters);
                info.CheckPieces();
            }
            catch (Exception)
            {
                return null;
            }
            return info.IsComplete ? info : null;
        }

        /// <summary>
        /// Starts the transfer in the background from the web seeds and returns at once. With no
        /// peer protocol here, p2pOff changes nothing: the data always comes from the web seeds.
        /// </summary>
        public static TorrentInfo Download(TorrentFile torrentFile, string folder, Parameters parameters, string[] webSeeds, bool p2pOff)
        {
            TorrentInfo info = new TorrentInfo(torrentFile, folder, parameters);
            info.Rooseed = webSeeds;
            info.Start();
            return info;
        }
    }
}
