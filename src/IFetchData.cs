/*
 * It carries the payload of a fetch request and links the request to its download progress record.
 */
namespace Melsatia.Update
{
    public interface IFetchData
    {
        IDownloadInfo DownloadInfo { get; set; }
    }
}
