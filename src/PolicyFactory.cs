/*
 * Maps a PolicyType to a new policy: WEB gives HttpPolicy, TORRENT gives TorrentPolicy.
 */
using System;

namespace Melsatia.Update
{
    public enum PolicyType
    {
        WEB,
        TORRENT
    }

    public class PolicyFactory
    {
        public PolicyFactory()
        {

        }

        public static IDownloadPolicy GetDownloadPolicy(PolicyType enumPolicyType)
        {
            IDownloadPolicy _objPolicy;

            switch (enumPolicyType)
            {
                case PolicyType.WEB:
                    // Each call builds a new HttpPolicy, which sets the process-wide connection
                    // limit again.
                    _objPolicy = new HttpPolicy();
                    break;

                case PolicyType.TORRENT:
                    _objPolicy = new TorrentPolicy();
                    break;

                default:
                    // Reached only when an integer outside the defined values is cast to
                    // PolicyType.
                    throw new Exception("Policy Unavailable");
            }

            return _objPolicy;
        }
    }
}
