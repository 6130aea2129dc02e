/*
 * Runs BitTorrent downloads for queued fetch jobs and seeds torrents already held in the cache
 * folders. The static P2PInit builds the shared BitTorrent parameters and the seeders table, and
 * may start seeding. Initialize refuses to run until P2PInit has, then starts one worker thread
 * that dequeues jobs and waits whenever NoOfThreads downloads are active. A job whose key matches
 * a seeder takes over that running torrent; otherwise its .torrent is fetched and a new download
 * starts. Torrent events report back through btError, btUpdated and btComplete, which free the
 * slot by removing the job from downloaders and pulsing syncRoot when a torrent ends.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Collections;
using System.Reflection;
using BitTorrent;
using log4net;

using Melsatia.Settings;
using Melsatia.Utilities;
using Melsatia.XMLStore;

namespace Melsatia.Update.Torrent 
{
	public class TorrentManager : BufferedQueueDownloadManager
	{
		/// <summary>
		/// Active torrents keyed by GetKey. The worker waits while this table holds NoOfThreads
		/// entries, and the handlers that end a torrent remove its entry and pulse syncRoot.
		/// </summary>
		private Hashtable downloaders = null;
		/// <summary>
		/// Holds a torrent only while DownloadCompleted or DownloadInterrupted runs for it, so
		/// CancelDownloads and Dispose can still close it then.
		/// </summary>
		private Hashtable inprocessDownloaders = null;
		private Thread downloaderThread = null;
		protected new static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Policy with an empty subscription id, shared by all instances, supplying NoOfThreads for
		/// the slot and seeder counts.
		/// </summary>
		private static TorrentPolicy m_policy = new TorrentPolicy(String.Empty);
		private static bool seeding = false;
		/// <summary>
		/// Seeding torrents keyed by the .torrent file name; the table is static, so every instance
		/// and the static methods share it.
		/// </summary>
		private static Hashtable seeders;
		private static Parameters btParams;
		private TorrentErrorEventHandler errorHandler;
		private TorrentPieceEventHandler updateHandler;
		private EventHandler completeHandler;
		private object syncRoot = new object();
		private static TorrentErrorEventHandler seedErrorHandler = new TorrentErrorEventHandler(seedError);

		public TorrentManager() 
		{
			downloaders = new Hashtable(m_policy.NoOfThreads);
			inprocessDownloaders = new Hashtable(m_policy.NoOfThreads);
			errorHandler = new TorrentErrorEventHandler(btError);
			updateHandler = new TorrentPieceEventHandler(btUpdated);
			completeHandler = new EventHandler(btComplete);
		}

		public static void P2PInit() 
		{
			try
			{
				TorrentPolicy policy = new TorrentPolicy(string.Empty);
				seeders = new Hashtable(policy.NoOfThreads);
				btParams = new Parameters();
				// These parameters are static and shared, and HandleFetchRequest later overwrites
				// their proxy for each new download. The local IP is the host's first DNS address.
				btParams.ip = Dns.GetHostByName(Dns.GetHostName()).AddressList[0].ToString();
				btParams.check_urls = new string[] { "http://www.melsatia.com", "http://www.google.com", "http://www.yahoo.com"};
				btParams.proxy = MelsatiaAppSettings.Instance.Proxy;
				btParams.display_interval = 10000;
				btParams.check_interval = 120;
				btParams.check_hashes = true;
				btParams.rerequest_interval = 180;

				if (!Directory.Exists(policy.CachePath)) 
				{
					Directory.CreateDirectory(policy.CachePath);
				}

				if (MelsatiaAppSettings.Instance.P2PState == P2PStateEnum.ON)
					StartSeeding();
			} 
			catch(Exception e) 
			{
				LOG.Error("Failed to initialize p2p", e);
			}

			// Set after the catch, so the flag is true even when the setup above failed.
			p2pInitialized = true;
		}

		private static void StartSeeding() 
		{
			if (seeding)
			{
				return;
			}

			ArrayList torrentList = GetTorrentFileList();
			ArrayList seedList = new ArrayList(m_policy.NoOfThreads);

			//randomly pick up files to seed.
			Random rand = new Random();
			int pick;
			int listCount = torrentList.Count;
			// Picks min(NoOfThreads, file count) distinct files at random, redrawing duplicates.
			// Example: 4 threads and 10 files seed 4 files; 4 threads and 2 files seed both.
			int noOfseeders = (m_policy.NoOfThreads <= torrentList.Count)? m_policy.NoOfThreads : torrentList.Count;
			while (seedList.Count < noOfseeders)
			{
				pick = rand.Next(0, listCount);
				if (!seedList.Contains(torrentList[pick]))
				{
					seedList.Add(torrentList[pick]);
				}
			}

			lock (seeders) 
			{
				TorrentInfo tInfo = null;
				string pathToDir = null;

				seeders.Clear();

				for (int i = 0; i < seedList.Count; ++i) 
				{
					pathToDir = Directory.GetParent(seedList[i] as string).FullName;
					// Each torrent seeds from the directory holding its .torrent file and is keyed
					// by that file's name, e.g. pkg.zip.torrent, which is what GetKey yields for a
					// job URL ending the same way.
					tInfo = BitTorrent.Torrent.Download(seedList[i] as string, pathToDir, btParams);
					if (tInfo != null) 
					{
						tInfo.UserData = Path.GetFileName(seedList[i] as string);
						tInfo.Error += seedErrorHandler;
						seeders[tInfo.UserData] = tInfo;
					}
				}

				seeding = true;
			}
		}

		private void StopSeedingFile(String fileName)
		{
			lock(seeders)
			{
				if (seeders.Contains(fileName))
				{
					(seeders[fileName] as TorrentInfo).Exit();
					seeders.Remove(fileName);
				}
			}
		}

		public static void StopSeeding(string[] seedfiles) 
		{			
			if (seedfiles == null) 
			{
				ArrayList tList = null;
				lock(seeders)
				{
					// The values are copied under the lock and Exit is called outside it; failures
					// are ignored, and the table is cleared afterwards.
					tList = new ArrayList(seeders.Values);
				}
				for (int i = 0; i < tList.Count; ++i) 
				{
					try 
					{
						(tList[i] as TorrentInfo).Exit();
					} 
					catch {}
				}

				lock (seeders)
				{
					seeders.Clear();
				}
				seeding = false;
			} 
			else
			{
				lock (seeders)
				{
					// Names are given without the extension, so ".torrent" is appended to match
					// the seeder keys.
					for (int i = 0; i < seedfiles.Length; i++)
					{
						if (seeders.Contains(seedfiles[i] + ".torrent"))
						{
							try
							{
								(seeders[seedfiles[i] + ".torrent"] as TorrentInfo).Exit();
								seeders.Remove(seedfiles[i] + ".torrent");
							}
							catch {}
						}
					}
				}
			}
		}

		private static ArrayList GetTorrentFileList() 
		{
			ArrayList list = new ArrayList();

			string[] locations = MetaDataStore.Instance.GetAllLocations();
			for (int i = 0; i < locations.Length; i++) 
			{
				// Each metadata location is searched in its Cache/Torrent subfolder; a missing or
				// unreadable folder is skipped.
				locations[i] = Path.Combine(Path.Combine(locations[i], "Cache"), "Torrent");
				try 
				{
					list.AddRange(Directory.GetFiles(locations[i], "*.torrent"));
				} 
				catch {}
			}

			return list;
		}

		public static void P2PShutdown() 
		{
			StopSeeding(null);
			p2pInitialized = false;
		}

		/// <summary>
		/// Requires P2PInit to have run and accepts only the torrent fetch type, then starts the
		/// single worker thread running downloader.
		/// </summary>
		public override void Initialize(IFetchType fetchType) 
		{			
			_fetchType = fetchType;
			if(!p2pInitialized) 
			{
				LOG.Error("P2P not initialized");
				throw new Exception("P2P not initialized");
			} 
			else if(!_fetchType.isEquals(new TorrentFetchType())) 
			{
				LOG.Error("Fetch type " + fetchType.ToString() + " not supported");
				throw new Exception("Undefined Fetchtype");
			}

			SafeThread safeThread = new SafeThread("TorrentDownloadThread", new ThreadStart(downloader));
			downloaderThread = new Thread(new ThreadStart(safeThread.WrapThread));
			downloaderThread.Name = "TorrentDownloadThread";
			downloaderThread.Start();
		}

		public override void Dispose() 
		{
			if (inprocessDownloaders != null) 
			{
				lock(inprocessDownloaders)
				{
					foreach(TorrentInfo info in inprocessDownloaders.Values) 
					{
						try 
						{
							info.Close();
						} 
						catch {}
					}
				}
			}
			if (downloaders != null) 
			{
				lock(downloaders)
				{
					foreach(TorrentInfo info in downloaders.Values) 
					{
						try 
						{
							info.Close();
						} 
						catch {}
					}

					// The worker is aborted while the downloaders lock is held. The seeders table
					// is static, so disposing any instance tells every seeder to exit.
					if (downloaderThread != null) 
					{
						downloaderThread.Abort();
					}
				}
			}
			if (seeders != null) 
			{
				lock(seeders) 
				{
					foreach(TorrentInfo info in seeders.Values) 
					{
						try 
						{
							info.Exit();
						} 
						catch {}
					}
				}
			}

			base.Dispose();
		}

		public override void CancelDownloads()
		{
			base.CancelDownloads();
			
			ArrayList list = null;
			if (inprocessDownloaders != null) 
			{
				lock(inprocessDownloaders)
				{
					list = new ArrayList(inprocessDownloaders.Values);
				}
				foreach(TorrentInfo info in list)
				{
					try 
					{						
						// Only torrents whose completion or interruption callback is running are
						// in this table; each is closed and removed. The active torrents below are
						// closed and the worker is aborted.
						IFetchInfo fInfo = info.UserData as IFetchInfo;
						string key = GetKey(fInfo);
						if (fInfo != null)
						{
							if (fInfo.UpdateService.CanCancel)
							{
								LOG.Info(key + " inprocess downloader can be cancelled");
							}
						}
						info.Close();
						lock(inprocessDownloaders)
						{
							inprocessDownloaders.Remove(key);
						}
					}
					catch {}
				}
			}
			if (downloaders != null) 
			{
				list = null;
				lock(downloaders) 
				{
					list = new ArrayList(downloaders.Values);
				}
				foreach(TorrentInfo info in list) 
				{
					try 
					{
						info.Close();
					} 
					catch {}
				}
				if (downloaderThread != null) 
				{
					downloaderThread.Abort();
				}
			}
		}

		public override IFetchInfo Dequeue() 
		{
			IFetchInfo fetchInfo = null;
			// Blocks on fetchQueue until a job is queued. exitProcess is checked after each wake;
			// when it is set the method returns null, dropping any job just taken, and that null
			// ends the downloader loop.
			while (fetchInfo == null) 
			{
				lock(fetchQueue)
				{
					if (fetchQueue.Count > 0)
					{
						fetchInfo =  fetchQueue.Dequeue() as IFetchInfo;
					}
					else
					{
						fetchInfo = null;
					}
					if (fetchInfo == null)
					{
						Monitor.Wait(fetchQueue);
					}
					if (exitProcess) 
					{
						fetchInfo = null;
						break;
					}
				}
			}
			return fetchInfo;
		}

		public override IFetchType FetchType
		{   get { return _fetchType; }   }

		/// <summary>
		/// Runs on the worker thread until Dequeue returns null. HandleFetchRequest only starts a
		/// torrent, so downloads overlap and the count check below throttles them.
		/// </summary>
		private void downloader() 
		{
			IFetchInfo fetchJob = null;
			bool wait = false;
			do 
			{
				fetchJob = Dequeue();
				if(fetchJob != null) 
				{
					HandleFetchRequest(fetchJob);

					wait = false;
					// syncRoot is held from the count check to the wait, so a slot freed in
					// between is not pulsed before the worker waits.
					lock (syncRoot)
					{
						lock (downloaders)
						{
							// Example: with 3 threads, starting the third torrent makes the worker
							// wait until a handler removes one and pulses.
							if (downloaders.Count == m_policy.NoOfThreads)
							{    wait = true;    }
						}
						if (wait) 
						{    Monitor.Wait(syncRoot);    }
					}
				}
			} while(fetchJob != null);
		}

		private void HandleFetchRequest(IFetchInfo fetchjob) 
		{
			string key = string.Empty;
			TorrentFile tFile = null;
			TorrentPolicy policy = new TorrentPolicy(fetchjob.SubscriptionId);

			try 
			{
				fetchjob.FetchData.DownloadInfo = new TorrentDownloadInfo();          
				fetchjob.FetchData.DownloadInfo.Url = fetchjob.Url;                
				fetchjob.FetchData.DownloadInfo.Status = DownloadStatus.INACTIVE;
				fetchjob.UpdateService.DownloadStarted(fetchjob);
				key = GetKey(fetchjob);

                // A job whose key matches a running seeder takes that torrent over: it leaves
                // seeders, is bound to this job's handlers and fallback URLs, and reports at once
                // if it is already complete.
                TorrentInfo info = IsSeeded(key);
				if (info != null)
				{
					info.UserData = fetchjob;
					info.Error += errorHandler;
					info.PieceUpdated += updateHandler;
					info.Rooseed = fetchjob.FallbackUrls;
					lock(downloaders)
					{
						downloaders.Add(key, info);
					}
					fetchjob.FetchData.DownloadInfo.Status = DownloadStatus.INPROGRESS;
					fetchjob.FetchData.DownloadInfo.ContentLength = info.TotalLength;

					if (info.IsComplete) 
					{
						// Runs on the worker thread, so the completion callback finishes before
						// the worker checks the slot count.
						btComplete(info, new EventArgs());
					} else 
					{
						info.Complete += completeHandler;
					}

				} 
				else 
				{
					WebProxy proxy = MelsatiaAppSettings.Instance.Proxy;
					// The .torrent file is saved into the subscription's cache; the last Download
					// argument is true when P2P is OFF.
					tFile = BitTorrent.Torrent.SaveTorrent(fetchjob.Url.AbsoluteUri, policy.CachePath, proxy);
					LOG.Info("Starting torrent download for : " + fetchjob.Url);
					btParams.proxy = proxy;

                    info = BitTorrent.Torrent.Download(tFile, policy.CachePath, btParams, fetchjob.FallbackUrls, MelsatiaAppSettings.Instance.P2PState == P2PStateEnum.OFF);

					if (info == null) 
					{
						throw new Exception("could not start download for : " + fetchjob.Url);
					}
					info.Error += errorHandler;
					// New downloads report through PieceCompleted and adopted seeders through
					// PieceUpdated; both go to btUpdated.
					info.PieceCompleted += updateHandler;
					info.Complete += completeHandler;
					info.UserData = fetchjob;
					lock(downloaders)
					{
						downloaders.Add(key, info);
					}

					fetchjob.FetchData.DownloadInfo.Status = DownloadStatus.INPROGRESS;
					fetchjob.FetchData.DownloadInfo.ContentLength = info.TotalLength;
				}
			} 
			catch(Exception e) 
			{
				LOG.Error("Error in torrent download for: " + fetchjob.Url, e);
				fetchjob.FetchData.DownloadInfo.Status = DownloadStatus.ABORTED;
				fetchjob.FetchData.DownloadInfo.Error = e;
				fetchjob.UpdateService.DownloadInterrupted(fetchjob);
				// Removing the key and pulsing syncRoot release the slot this failed job would
				// otherwise count against.
				lock(downloaders) 
				{
					downloaders.Remove(key);
				}
				lock(syncRoot)
				{    Monitor.Pulse(syncRoot);    }
			}
		}

		private void btError(Object source, TorrentErrorEventArgs e) 
		{
			TorrentInfo info = source as TorrentInfo;
			IFetchInfo fetchInfo = info.UserData as IFetchInfo;
			string key = string.Empty;
            try
            {
                LOG.Error("Torrent download aborted for : " + fetchInfo.Url, e.Exception);
                // The inner exception, when present, is stored as the job's error instead of the
                // wrapper.
                if (e.Exception.InnerException != null)
                    fetchInfo.FetchData.DownloadInfo.Error = e.Exception.InnerException;
                else
                    fetchInfo.FetchData.DownloadInfo.Error = e.Exception;

                key = GetKey(fetchInfo);
                lock (downloaders)
                    downloaders.Remove(key);
            }
            catch (Exception ex)
            {
                LOG.Error("exception in bterror", ex);
            }
            finally
            {
                // The slot is released in finally, so a failure above still lets the worker
                // continue.
                lock (syncRoot)
                    Monitor.Pulse(syncRoot);

                fetchInfo.FetchData.DownloadInfo.Status = DownloadStatus.ABORTED;                

                lock (inprocessDownloaders)
                {
                    inprocessDownloaders[key] = info;
                }
                fetchInfo.UpdateService.DownloadInterrupted(fetchInfo);
                lock (inprocessDownloaders)
                    inprocessDownloaders.Remove(key);

                info = null;
            }
		}

		private void btUpdated(Object source, TorrentPieceEventArgs e)
		{
			try
			{
				TorrentInfo info = source as TorrentInfo;
				IFetchInfo fetchInfo = info.UserData as IFetchInfo;
				// BytesRead is overwritten with e.Size rather than added to.
				fetchInfo.FetchData.DownloadInfo.BytesRead = e.Size;

				// If the data drive has no room left, the torrent stops, its slot is freed and the
				// job is reported as LOWSTORAGE.
				if (!Utils.CheckFreeStorageOnMelsatiaDataDrive(0, fetchInfo.FetchData.DownloadInfo.Destination))
				{
					fetchInfo.FetchData.DownloadInfo.Status = DownloadStatus.LOWSTORAGE;
					info.Exit();
					lock (downloaders)
						downloaders.Remove(GetKey(fetchInfo));
					lock (syncRoot)
						Monitor.Pulse(syncRoot);
					fetchInfo.UpdateService.DownloadInterrupted(fetchInfo);
				}
				else
				{
					fetchInfo.UpdateService.DownloadProgress(fetchInfo);
				}
			}

			catch (Exception ex)
			{
				LOG.Error("Problem in btUpdate", ex);
			}
		}

		private void btComplete(Object sender, EventArgs e) 
		{
            try
            {
                TorrentInfo info = sender as TorrentInfo;
                IFetchInfo fetchInfo = info.UserData as IFetchInfo;
                string key = GetKey(fetchInfo);
                TorrentPolicy policy = new TorrentPolicy(fetchInfo.SubscriptionId);

                // Only Files[0] is checked and used. Its path must resolve inside the cache
                // folder; otherwise the torrent is stopped and the job is aborted with an
                // IOException.
                if (!IsInCacheFolder(policy.CachePath, info.Files[0].File))
                {
                    LOG.Error("Torrent file name is outside the cache folder for : " + fetchInfo.Url);
                    lock (downloaders)
                        downloaders.Remove(key);
                    lock (syncRoot)
                        Monitor.Pulse(syncRoot);

                    info.Exit();
                    fetchInfo.FetchData.DownloadInfo.Status = DownloadStatus.ABORTED;
                    fetchInfo.FetchData.DownloadInfo.Error = new IOException("Invalid file name in torrent: " + info.Files[0].File);
                    fetchInfo.UpdateService.DownloadInterrupted(fetchInfo);
                    return;
                }

                fetchInfo.FetchData.DownloadInfo.BytesRead = info.TotalLength;
                fetchInfo.UpdateService.DownloadProgress(fetchInfo);
                fetchInfo.FetchData.DownloadInfo.Destination = Path.Combine(policy.CachePath, info.Files[0].File);
                fetchInfo.FetchData.DownloadInfo.Status = DownloadStatus.TERMINATED;

                LOG.Info("Completed torrent download for : " + fetchInfo.Url);
                // The slot is freed and the worker pulsed before the completion callback, so the
                // next job can start while this one is reported.
                lock (downloaders)
                    downloaders.Remove(key);
                lock (syncRoot)
                    Monitor.Pulse(syncRoot);

                info.Exit();
                lock (inprocessDownloaders)
                    inprocessDownloaders[key] = info;
                fetchInfo.UpdateService.DownloadCompleted(fetchInfo);
                lock (inprocessDownloaders)
                    inprocessDownloaders.Remove(key);
                info = null;
            }
            catch (Exception ex)
            {
                LOG.Error("problem in btComplete", ex);
            }

		}

		/// <summary>
		/// The key of a job in downloaders and inprocessDownloaders: the URL text after the last '/'.
		/// </summary>
		private static string GetKey(IFetchInfo fetchInfo)
		{
			return fetchInfo.Url.AbsoluteUri.Substring(fetchInfo.Url.AbsoluteUri.LastIndexOf('/') + 1);
		}

		private static bool IsInCacheFolder(string cachePath, string fileName)
		{
			try
			{
				// An empty or null cache path means the current directory. The trailing separator
				// makes the prefix test match whole folder names: with C:\cache, C:\cache\x
				// passes, C:\cache2\x fails and ..\x resolves outside and fails. Case is ignored,
				// the name must add at least one character, and any path error returns false.
				string basePath = Path.GetFullPath((cachePath == null || cachePath.Length == 0) ? "." : cachePath);
				if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
					basePath += Path.DirectorySeparatorChar;
				string fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
				return fullPath.Length > basePath.Length
					&& String.Compare(fullPath, 0, basePath, 0, basePath.Length, true) == 0;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Hands a seeder over to a download: it is removed from seeders and its seedErrorHandler
		/// is detached, so its errors no longer reach seedError.
		/// </summary>
		private TorrentInfo IsSeeded(string fileName) 
		{
			TorrentInfo info = null;
			lock(seeders) 
			{
				if (seeders.Contains(fileName)) 
				{
					info = seeders[fileName] as TorrentInfo;
					info.Error -= seedErrorHandler;
					seeders.Remove(fileName);
				}
			}
			return info;
		}

		/// <summary>
		/// Drops a failed seeder from the table by its UserData, which StartSeeding set to the file
		/// name.
		/// </summary>
		private static void seedError(Object source, TorrentErrorEventArgs e) 
		{
			lock(seeders) 
			{
				seeders.Remove((source as TorrentInfo).UserData);
			}
		}
		/// <summary>
		/// Shared by all instances; set by P2PInit, cleared by P2PShutdown and checked by
		/// Initialize.
		/// </summary>
		private static bool p2pInitialized = false;
	}
}
