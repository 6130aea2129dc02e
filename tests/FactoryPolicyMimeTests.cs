/*
 * Checks three lookup points of the update library: the shared download manager factory maps each
 * fetch type to a manager or to null, the policy factory maps policy types to cache folders under
 * the user's application data folder, and the MIME decoder maps content types to file extensions.
 * The factory test also shows that a torrent manager is handed out only while the peer-to-peer
 * layer is initialised, and null otherwise.
 */
using System;
using System.IO;

using Melsatia.Update.Http;
using Melsatia.Update.Torrent;
using Xunit;

namespace Melsatia.Update.Tests
{
    public class FactoryPolicyMimeTests
    {
        /// <summary>
        /// Its isEquals always returns false, so it equals no fetch type the factory knows and must
        /// get null back.
        /// </summary>
        private class UnknownFetchType : IFetchType
        {
            public bool isEquals(IFetchType type) { return false; }
        }

        [Fact]
        public void FactoryGivesAManagerPerFetchType()
        {
            DownloadManagerFactory factory = DownloadManagerFactory.Instance;
            foreach (IFetchType type in new IFetchType[] { new HttpFetchType(), new HttpChunkedFetchType() })
            {
                IDownloadManager manager = factory.GetDownloadService(type);
                Assert.IsType<HttpManager>(manager);
                Assert.Same(type, manager.FetchType);
                manager.Dispose();
            }
            Assert.Null(factory.GetDownloadService(new UnknownFetchType()));

            // Init followed at once by shutdown leaves the layer stopped, so the next request for
            // a torrent manager yields null.
            TorrentManager.P2PInit();
            TorrentManager.P2PShutdown();
            Assert.Null(factory.GetDownloadService(new TorrentFetchType()));
            TorrentManager.P2PInit();
            try
            {
                IDownloadManager torrent = factory.GetDownloadService(new TorrentFetchType());
                Assert.IsType<TorrentManager>(torrent);
                torrent.Dispose();
            }
            finally
            {
                // Shutting down in finally keeps a failed assertion from leaving the layer
                // running.
                TorrentManager.P2PShutdown();
            }
        }

        [Fact]
        public void PolicyFactoryGivesTheCacheFolders()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Melsatia");
            Assert.Equal(Path.Combine(root, "Cache", "Web"), PolicyFactory.GetDownloadPolicy(PolicyType.WEB).CachePath);
            Assert.Equal(Path.Combine(root, "Cache", "Torrent"), PolicyFactory.GetDownloadPolicy(PolicyType.TORRENT).CachePath);
            Exception e = Assert.Throws<Exception>(() => PolicyFactory.GetDownloadPolicy((PolicyType) 7));
            Assert.Equal("Policy Unavailable", e.Message);
        }

        [Fact]
        public void MimeDecoderIgnoresCaseAndFallsBackToTemp()
        {
            // The mixed-case input shows the match ignores case.
            Assert.Equal(".htm", MimeDecoder.Decode("TEXT/Html"));
            Assert.Equal(".temp", MimeDecoder.Decode("application/x-unknown"));
        }
    }
}
