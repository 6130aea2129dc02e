/*
 * These progress and result fields are shared by HttpDownloadInfo and TorrentDownloadInfo and read
 * through IFetchData.DownloadInfo.
 */
using System;

namespace Melsatia.Update
{
    public interface IDownloadInfo
    {
        Uri Url{get; set;}
        DownloadStatus Status{get; set;}
        long ContentLength{get;set;}
        long BytesRead { get; set; }  
        Uri ResponseUrl { get; set; }
        Exception Error{get;set;}
        string Destination { get; set; }
    }
}
