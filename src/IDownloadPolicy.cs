/*
 * Read-only view of download settings; the setters live on DownloadPolicy.
 */
namespace Melsatia.Update
{
    public interface IDownloadPolicy
    {
        string CachePath { get;}
        string TemporaryPath { get; }
        int NoOfThreads { get;}
        int NoOfConnectionsPerHost { get;}
        int TimeOut { get;}
    }
}
