/*
 * Supplies download settings (cache folder, temporary folder, thread count, connections per host
 * and timeout) through an abstract base that subclasses specialise. The base constructor puts the
 * cache root at a Melsatia\Cache folder under the user's application data and uses the system temp
 * folder as the temporary path. HttpPolicy and TorrentPolicy override CachePath to add a Web or
 * Torrent subfolder. Constructing an HttpPolicy also sets the process-wide ServicePointManager
 * connection limit.
 */
using System;
using System.IO;

namespace Melsatia.Update
{
    public abstract class DownloadPolicy : IDownloadPolicy
    {
        private string m_RootPath;
        private string m_CachePath;
        private string m_TemporaryPath;
        /// <summary>
        /// Protected so HttpPolicy can drop it to 1 when setting the connection limit throws.
        /// </summary>
        protected int m_NoOfThreads = 4;
        private int m_NoOfConnectionsPerHost = 5;
        private int m_TimeOut = 60000;

        public DownloadPolicy()
        {
            m_RootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Melsatia");
            m_CachePath = Path.Combine(m_RootPath, "Cache");
            m_TemporaryPath = Path.GetTempPath();
        }

        public virtual string CachePath
        {
            get
            {
                return m_CachePath;
            }
        }

        public virtual int NoOfThreads
        {
            get
            {
                return m_NoOfThreads;
            }
            set
            {
                m_NoOfThreads = value;
            }
        }

        public virtual int NoOfConnectionsPerHost
        {
            get
            {
                return m_NoOfConnectionsPerHost;
            }
            set
            {
                m_NoOfConnectionsPerHost = value;
            }
        }

        public virtual int TimeOut
        {
            get
            {
                return m_TimeOut;
            }
            set
            {
                m_TimeOut = value;
            }
        }

        public virtual string TemporaryPath
        {
            get
            {
                return m_TemporaryPath;
            }
        }
    }

    public class HttpPolicy : DownloadPolicy
    {
        public HttpPolicy()
        {
            try
            {
                // This limit is global to the process, so it affects every HTTP connection in the
                // application; with the default of 4 threads it becomes 4.
                System.Net.ServicePointManager.DefaultConnectionLimit = m_NoOfThreads;
            }
            catch (Exception)
            {
                // If the limit can't be set, NoOfThreads reports 1 from then on.
                m_NoOfThreads = 1;
            }
        }

        /// <summary>
        /// Every subscription shares the cache, so this does what the parameterless one does.
        /// </summary>
        public HttpPolicy(string subscriptionId) : this()
        {
        }

        /// <summary>
        /// Doesn't chain to this(), but the base constructor still sets the paths; with the default
        /// 4 threads and 3 concurrent updates the limit becomes 4 × 3 = 12.
        /// </summary>
        public HttpPolicy(int concurrentUpdates)
        {
            try
            {
                System.Net.ServicePointManager.DefaultConnectionLimit = m_NoOfThreads * concurrentUpdates;
            }
            catch (Exception)
            {
                m_NoOfThreads = 1;
            }
        }

        public override string CachePath
        {
            get
            {
                // Builds on base.CachePath, so web downloads land in Melsatia\Cache\Web and stay
                // under the shared cache root.
                return Path.Combine(base.CachePath, "Web");
            }
        }
    }

    public class TorrentPolicy : DownloadPolicy
    {
        public TorrentPolicy() 
        { 

        }

        /// <summary>
        /// The subscription id is ignored, so this behaves like the parameterless constructor.
        /// </summary>
        public TorrentPolicy(string subscriptionId) : this()
        {
        }

        public override string CachePath
        {
            get
            {
                return Path.Combine(base.CachePath, "Torrent");
            }
        }
    }
}
