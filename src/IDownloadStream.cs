/*
 * This is the worker contract; HttpManager calls Start after construction, Stop(false) on cancel
 * and Stop(true) on dispose.
 */
namespace Melsatia.Update
{
    public interface IDownloadStream
    {
        void HandleFetchRequest(IFetchInfo fetchJob);
        void Start();
        void Stop(bool hardStop);
        bool CanStop { get; set; }
    }
}
