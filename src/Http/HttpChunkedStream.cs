/*
 * Downloads one HTTP resource into a cache file, appending to whatever bytes the file already
 * holds, and reports start, progress, completion or interruption to the fetch's update service.
 * HandleFetchRequest first sends a request only to learn the headers, length and final URL. It
 * then opens the cache file, asks for the missing byte range and appends reads until the length is
 * reached or a stop is requested. Finalize moves pack-update files into the torrent cache and
 * reports completion. The stream fields hold the current download's resources, and CloseStreams
 * releases them once per download.
 */
using System;
using System.Net;
using System.IO;
using System.Threading;

using log4net;

using Melsatia.Settings;
using Melsatia.Utilities;
using System.Reflection;

namespace Melsatia.Update.Http 
{
	internal class HttpChunkedStream : HttpStream
	{
		protected new static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// CloseStreams closes and nulls these; m_streamsClosed turns a repeated close into a no-op
		/// until the next download resets it.
		/// </summary>
		protected FileStream m_cacheFile;
		protected Stream m_downloadStream;
		protected bool m_streamsClosed;

		public HttpChunkedStream(IDownloadManager downloadManager) : base(downloadManager) {}

		public override void HandleFetchRequest(IFetchInfo fetchInfo)
		{
			HttpDownloadInfo downInfo = null;
			DownloadRequest dRequest = null;
			IWebProxy proxy = null;
			bool zeroContentLength = false;
			// The general catch reports this status; it stays ABORTED unless the storage check
			// sets LOWSTORAGE before throwing.
			m_errorStatus = DownloadStatus.ABORTED;

			try 
			{
				//setup download info
				downInfo = new HttpDownloadInfo();
				// The value -1 keeps the catch from withdrawing a size when the request fails
				// before any length is known.
				downInfo.ContentLength = -1;
				downInfo.Url = fetchInfo.Url;
				downInfo.Status = DownloadStatus.INACTIVE;
				fetchInfo.FetchData.DownloadInfo = downInfo;
				fetchInfo.UpdateService.DownloadStarted(fetchInfo);
				HttpPolicy policy = new HttpPolicy(fetchInfo.SubscriptionId);

				//determine cache path.
				string cachePath = string.Empty;

				//when content is for mysite
				if (fetchInfo.UpdateService.ServiceID == "Melsatia.MySiteManager")
				{   
					string sitePath = System.IO.Path.Combine(MelsatiaAppSettings.Instance.AbsDataPath, "MySites");					
					cachePath = System.IO.Path.Combine(sitePath, "PageCache");	
				}
				else
				{
					cachePath = policy.CachePath;
				}

				if (!Directory.Exists(cachePath))
				{
					Directory.CreateDirectory(cachePath);
				}

				LOG.Info("Starting http chunked download for: " + fetchInfo.Url.AbsoluteUri);

				//get web response
				dRequest = DownloadRequest.Create(fetchInfo.Url.AbsoluteUri);
				EnableTimer(dRequest.Request);
				// This first response supplies only the headers, length and final URL; its stream
				// is closed at once, and the data comes from a second, ranged request.
				m_httpWebResponse = (HttpWebResponse) dRequest.Request.GetResponse();
				DisableTimer();

				downInfo.Headers = m_httpWebResponse.Headers;
				downInfo.ContentLength = m_httpWebResponse.ContentLength;
				// ContentLength is -1 when the server sends no length. Such a download is sized at
				// 5 MB for now, grows while reads go on, and is trimmed to the real size when reads
				// stop.
				zeroContentLength = (downInfo.ContentLength < 0);
				if (zeroContentLength)
					downInfo.ContentLength = 5 * Utils.MB;

				downInfo.ResponseUrl = m_httpWebResponse.ResponseUri;
				m_httpWebResponse.GetResponseStream().Close();
				m_httpWebResponse = null;

				//set up streams.
				m_downloadStream = null;
				m_streamsClosed = false;
				int bufSize = 128 * 1024;
				byte[] buffer = new byte[bufSize];
				int n = 0;

				string file = null;
				if (fetchInfo.UpdateService.ServiceID == "Melsatia.MySiteManager")
				{
					// MySite pages are named by the decimal text of the URL's hash code.
					file = fetchInfo.Url.GetHashCode().ToString();
				}
				else
				{
					// The name is the last segment of the URL's path; the query is left out.
					string urlPath = downInfo.Url.GetLeftPart(UriPartial.Path);
					int slash = urlPath.IndexOf('/', 8);
					if (slash >= 0) 
					{
						int lastSlash = urlPath.LastIndexOf('/');
						if (lastSlash < urlPath.Length - 1) 
						{
							file = urlPath.Substring(lastSlash + 1);
						}
					}
				}

				CanStop = false;
				try			
				{
					// OpenOrCreate keeps the bytes a stopped download left here, and
					// FileShare.None keeps other opens out while the file is written.
					string tempPath = Path.Combine(cachePath, file);
					// An unknown length cannot be compared with a leftover file, so that file is
					// deleted and reading starts at zero; if the delete fails, new bytes are
					// appended to the old ones.
					try
					{
						//clear any existing cache file that possibly remains from previous experiences					
						if(zeroContentLength && File.Exists(tempPath))
							File.Delete(tempPath);
					}
					catch {}
				
					//create cache file.
					m_cacheFile = new FileStream(tempPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);        
				} 
				catch (IOException e) 
				{
					LOG.Error("Could not open cache file", e);
					downInfo.Status = DownloadStatus.ABORTED;
					downInfo.Destination = Path.Combine(cachePath, file);
					throw e;
				} 
				finally 
				{
					CanStop = true;
				}

				downInfo.Status = DownloadStatus.INPROGRESS;
				// The end offset is the count of cached bytes and becomes both the progress start
				// and the range start.
				long pos = m_cacheFile.Seek(0, SeekOrigin.End);
				downInfo.BytesRead = pos;

				// Example: with 1,000,000 of 1,000,000 bytes cached, the download finishes with no
				// second request; with an unknown length the test is against the 5 MB guess.
				if (pos >= downInfo.ContentLength)  
				{
					// already in cache, exit.
					LOG.Info("Already in cache. Completed: " + fetchInfo.Url.AbsoluteUri);
					CloseStreams(true);
					downInfo.Destination = Path.Combine(cachePath, file);
					Finalize(fetchInfo);
					return;
				}

				//read download if not already in cache.
				int tries = 0;				
				// Example: with 400,000 of 1,000,000 bytes cached, the request asks for bytes
				// 400000-999999.
				HttpWebRequest request  = WebRequest.Create(downInfo.Url.AbsoluteUri) as HttpWebRequest;
				//request asks for a range from the last saved file position, open-ended when the
				//length is unknown.
				if (zeroContentLength)
					request.AddRange(pos);
				else
					request.AddRange(pos, downInfo.ContentLength - 1);

				//set proxy
				proxy = DownloadRequest.GetProxy();
				if (proxy != null)
					request.Proxy = proxy;

				EnableTimer(request);
				m_downloadStream = request.GetResponse().GetResponseStream();
				DisableTimer();
				try 
				{
					do 
					{
						//keep reading until there is nothing left to read.
						EnableTimer(request);
						n = m_downloadStream.Read(buffer, 0, bufSize);
						DisableTimer();
						// A successful write resets tries, so only consecutive empty reads count.
						// The first four sleep 500 ms each; the fifth either trims an unknown
						// length to BytesRead, which ends the loop, or throws for a known length.
						if (n <= 0) 
						{
							//no progress? try 5 times before giving up.
							if(tries >= 4 && downInfo.BytesRead < downInfo.ContentLength) 
							{
								if(zeroContentLength)
									downInfo.ContentLength = downInfo.BytesRead;                                                    
								else
									throw new Exception("Could not download");
							} 
							else 
							{
								LOG.Error("Could not read for: " + fetchInfo.Url.AbsoluteUri + ", pos: " + pos + ", total: " + downInfo.ContentLength + ", current: " + downInfo.BytesRead);
								tries++;
								Thread.Sleep(500);
							}
						} 
						else 
						{
							// On failure, m_errorStatus makes the catch report LOWSTORAGE.
							if (!Utils.CheckFreeStorageOnMelsatiaDataDrive(n,cachePath))
							{
								m_errorStatus = DownloadStatus.LOWSTORAGE;
								throw new Exception("Insufficient disk space");
							}
							CanStop = false;
							try 
							{
								m_cacheFile.Write(buffer, 0, n);
								tries = 0;
							} 
							finally 
							{
								CanStop = true;
							}

							downInfo.BytesRead += n;
							// Keeping the guess one byte ahead keeps the loop going: after 5 MB it
							// becomes 5 MB + 1, so only empty reads end an unknown-length
							// download.
							if (zeroContentLength && downInfo.BytesRead >= downInfo.ContentLength)
								downInfo.ContentLength = downInfo.BytesRead + 1;
							fetchInfo.UpdateService.DownloadProgress(fetchInfo);
						}
					} while(downInfo.BytesRead < downInfo.ContentLength && !m_safeStop.StopRequested);
				} 
				catch (IOException e) 
				{
					LOG.Error("Writing to file failed", e);
					throw e;
				}

				// After a stop request the partial file is kept and no completion is reported; a
				// later known-length fetch resumes from its end.
				CloseStreams(true);
				downInfo.Destination = Path.Combine(cachePath, file);
				if (zeroContentLength)
				{					
					// Clearing the flag after reporting the real size lets the catch withdraw that
					// size if a later step throws.
					fetchInfo.UpdateService.DownloadSizeInLimits(downInfo.ContentLength, fetchInfo.FetchData);
					zeroContentLength = false;
				}

				if (!m_safeStop.StopRequested)
				{
					LOG.Info("Completed http chunked download for: " + fetchInfo.Url.AbsoluteUri);
					Finalize(fetchInfo);
				}
			}
			catch (ThreadAbortException e)
			{
				// An abort may come before DownloadInfo is assigned, so an empty one is created to
				// carry the CANCELLED status.
				if (fetchInfo.FetchData.DownloadInfo == null) 
				{
					fetchInfo.FetchData.DownloadInfo = new HttpDownloadInfo();                  
				} 
				CloseStreams(false);
				fetchInfo.FetchData.DownloadInfo.Status = DownloadStatus.CANCELLED;
				fetchInfo.FetchData.DownloadInfo.Error = e;
				fetchInfo.UpdateService.DownloadInterrupted(fetchInfo);
				throw e;
			}
			catch (Exception e) 
			{
				// A size is withdrawn by reporting it negated; an unknown length is skipped while
				// its flag is still set.
				if (downInfo != null && downInfo.ContentLength > -1 && !zeroContentLength)
				{
					//reset the object size in the download queue
					fetchInfo.UpdateService.DownloadSizeInLimits(-downInfo.ContentLength, fetchInfo.FetchData);					
				}
				LOG.Error("Error in http chunk download for: " + fetchInfo.Url.AbsoluteUri, e);
				CloseStreams(true);
				fetchInfo.FetchData.DownloadInfo.Status = m_errorStatus;
				fetchInfo.FetchData.DownloadInfo.Error = e;
				fetchInfo.UpdateService.DownloadInterrupted(fetchInfo);
			}	
		}

		/// <summary>
		/// Always ends with TERMINATED and DownloadCompleted, even when the move below fails and is
		/// only logged.
		/// </summary>
		private void Finalize(IFetchInfo fetchInfo) 
		{
			TorrentPolicy policy = new TorrentPolicy(fetchInfo.SubscriptionId);
			
			try
			{
				CanStop = false;

				// Pack updates move to the torrent cache: the file is copied over any same-named
				// file there, deleted from the HTTP cache and Destination is repointed, and a
				// stale .bts file of that name is removed.
				if (fetchInfo.UpdateService.ServiceID == "Melsatia.PackUpdateManager" )
				{
					string file = new FileInfo(fetchInfo.FetchData.DownloadInfo.Destination).Name;

					//copy the downloaded file to src pool cache
					FileInfo fi = new FileInfo(Path.Combine(policy.CachePath, file));
					File.Copy(fetchInfo.FetchData.DownloadInfo.Destination, fi.FullName, true);

					//and remove it from original cache
					try
					{
						File.Delete(fetchInfo.FetchData.DownloadInfo.Destination);
					}
					catch (Exception e)
					{
						LOG.Error("Could not delete: " + fetchInfo.FetchData.DownloadInfo.Destination, e);
					}

					//set the new destination
					fetchInfo.FetchData.DownloadInfo.Destination = Path.Combine(policy.CachePath, file);

					// remove for .bts file if it exists.
					if (File.Exists(Path.Combine(policy.CachePath, file + ".bts"))) 
					{
						File.Delete(Path.Combine(policy.CachePath, file + ".bts"));
					}
				}
			}
			catch (Exception e)
			{
				LOG.Error("In Finalize", e);
			}
			finally
			{
				CanStop = true;
				fetchInfo.FetchData.DownloadInfo.Status = DownloadStatus.TERMINATED;
				fetchInfo.UpdateService.DownloadCompleted(fetchInfo);
			}
		} 

		protected override string Name
		{   get { return "HttpChunk"; }   }

		//Careful that CanStop is set to false before closing
		//in case we don't want the content to be stopped as usual.
		private void CloseStreams(bool blockStop)
		{
			if (m_streamsClosed) 
			{
				return;
			}
			if (blockStop)
			{
				CanStop = false;
			} 
			// Each close is wrapped on its own so one failure does not stop the others; the cache
			// file is flushed before it is closed.
			try
			{
				if (m_httpWebResponse != null) 
				{
					//close all streams in the response object
					Stream resStream = null;
					try 
					{
						resStream = m_httpWebResponse.GetResponseStream();
					} 
					catch {}
				
					if (resStream != null) 
					{
						try 
						{
							resStream.Close();
						} 
						catch (Exception) 
						{}
					}
					m_httpWebResponse = null;
				}

				//close cache file.
				if (m_cacheFile != null) 
				{
					try 
					{
						m_cacheFile.Flush();
						m_cacheFile.Close();
					} 
					catch (Exception) 
					{}
					m_cacheFile = null;
				}

				if (m_downloadStream != null) 
				{
					try 
					{
						m_downloadStream.Close();
					} 
					catch (Exception) 
					{}

					m_downloadStream = null;
				}
				m_streamsClosed = true;
			}
			finally
			{
				if (blockStop)
				{
					CanStop = true;
				}  
			}

		}
	}
}
