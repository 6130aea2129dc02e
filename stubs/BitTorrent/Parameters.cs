// Stand-in for the outside BitTorrent client library, which no registry serves: see README.md.
using System.Net;

namespace BitTorrent
{
    /// <summary>
    /// Client settings. This stand-in has no peer protocol: it contacts none of check_urls and
    /// uses only the proxy.
    /// </summary>
    public class Parameters
    {
        public string ip;
        public string[] check_urls;
        public WebProxy proxy;
        public int display_interval;
        public int check_interval;
        public bool check_hashes;
        public int rerequest_interval;
    }
}
