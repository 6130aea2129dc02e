/*
 * Downloads one URL from the command line and reports its outcome. It picks a fetch type from the
 * kind argument, asks the factory for that type's manager and queues a single FetchInfo whose
 * service is a ConsoleUpdateService. It then blocks until one of the service's end callbacks
 * fires, prints the final DownloadInfo, disposes the manager and sets the exit code. For the
 * torrent kind, P2PInit runs before its fetch type is made and P2PShutdown runs after the manager
 * is disposed.
 */
using System;
using System.Linq;

using log4net.Config;

using Melsatia.Update.Http;
using Melsatia.Update.Torrent;

namespace Melsatia.Update.Example
{
    /// <summary>
    /// Downloads one URL: Example KIND URL [FALLBACK-URL...], KIND http, chunked or torrent.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // The kind and URL are both required. Any further arguments become fallback URLs.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example http|chunked|torrent URL [FALLBACK-URL...]");
                return 1;
            }
            // This sends log4net's output to a console appender, so library log lines mix with the
            // callback lines.
            BasicConfigurator.Configure();

            IFetchType fetchType;
            switch (args[0])
            {
                case "http":
                    fetchType = new HttpFetchType();
                    break;
                case "chunked":
                    fetchType = new HttpChunkedFetchType();
                    break;
                case "torrent":
                    TorrentManager.P2PInit();
                    fetchType = new TorrentFetchType();
                    break;
                default:
                    Console.WriteLine("Unknown kind: " + args[0]);
                    return 1;
            }

            IDownloadManager manager = DownloadManagerFactory.Instance.GetDownloadService(fetchType);
            // The factory gives null when it has no manager for the type.
            if (manager == null)
            {
                Console.WriteLine("No download manager for " + args[0]);
                return 1;
            }

            ConsoleUpdateService service = new ConsoleUpdateService();
            // new Uri throws on a malformed or relative URL, and nothing here catches it.
            FetchInfo fetch = new FetchInfo(new Uri(args[1]), fetchType, service);
            // Skip(2) gives an empty array when exactly two arguments are passed, so FallbackUrls
            // is never null here. For "Example http A B C" it is { B, C }.
            fetch.FallbackUrls = args.Skip(2).ToArray();
            manager.AddToFetchQueue(fetch);
            // If no end callback ever fires, this never returns.
            service.WaitForEnd(System.Threading.Timeout.Infinite);

            IDownloadInfo info = fetch.FetchData.DownloadInfo;
            Console.WriteLine("result: " + info.Status + ", " + info.BytesRead + " of " + info.ContentLength + " bytes"
                + (info.Destination == null ? "" : ", in " + info.Destination));
            // The manager is disposed only after the download has ended.
            manager.Dispose();
            if (fetchType is TorrentFetchType)
                TorrentManager.P2PShutdown();
            // Only TERMINATED exits with 0. CANCELLED, ABORTED and every other status give 1.
            return info.Status == DownloadStatus.TERMINATED ? 0 : 1;
        }
    }
}
