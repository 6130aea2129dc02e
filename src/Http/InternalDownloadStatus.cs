/*
 * These are the internal stages of one HTTP request, ordered from UNINITIALIZED (the default value
 * 0) to COMPLETED.
 */
namespace Melsatia.Update.Http
{
    internal enum InternalDownloadStatus
    {
        UNINITIALIZED,
        BEGUN,
        GOTRESPONSE,
        COMPLETED
    }
}
