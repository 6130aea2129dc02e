/*
 * These are the lifecycle states of a download; INACTIVE is value 0, so it is the default of an
 * unset Status field.
 */
namespace Melsatia.Update
{
    public enum DownloadStatus
    {
        INACTIVE,
        QUEUED,
        PAUSED,
        TERMINATED,
        INPROGRESS,
        ABORTED,
        LOWSTORAGE,
        CANCELLED
    }
}
