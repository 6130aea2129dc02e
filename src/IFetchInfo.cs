/*
 * Describes one queued fetch request: its source and fallback URLs, its fetch type, its size
 * limits and the update service to report back to.
 */
using System;

namespace Melsatia.Update
{
    public interface IFetchInfo
    {
        Uri Url { get; set; }
        IUpdateService UpdateService { get; set; }
        IFetchData FetchData { get; set; }
        IFetchType FetchType { get; set; }
        string SubscriptionId { get; set; }
        /// <summary>
        /// The per-file limit is an int, while the total limit is a long.
        /// </summary>
        int FileSizeLimit { get; set; }
        long TotalSizeLimit { get; set; }
        string FileType { get; set; }
        string[] FallbackUrls { get; set; }
        int CurrentDepth { get; set; }
    }
}
