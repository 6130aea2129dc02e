/*
 * Runs the torrent manager against the test server, which serves a .torrent file and, at a
 * fallback URL, its data as a web seed. Each test initialises the peer-to-peer layer through
 * Manager, and Dispose shuts the layer down along with the server. The tests check that a matching
 * seed fills the torrent cache and a mismatched one aborts, that files already in the cache are
 * seeded without asking the server, that a file name leading out of the cache is refused with an
 * IOException, and that cancelling or disposing stops a transfer before more data is fetched.
 */
using System;
using System.IO;
using System.Linq;

using Melsatia.Update.Example;
using Melsatia.Update.Torrent;
using Xunit;

namespace Melsatia.Update.Tests
{
    public class TorrentTests : IDisposable
    {
        private TestServer m_server = new TestServer();
        /// <summary>
        /// Finished downloads land in this folder under the file name stored in the torrent.
        /// </summary>
        private string m_cache = new TorrentPolicy().CachePath;

        public void Dispose()
        {
            m_server.Dispose();
            TorrentManager.P2PShutdown();
        }

        /// <summary>
        /// Serves name.torrent for data, and name as its web seed with the given bytes.
        /// </summary>
        private void ServeTorrent(string name, byte[] data, byte[] seeded, int stallAfter = -1)
        {
            // The pieces are 65536 bytes long, which matches the first range, bytes=0-65535, that
            // the cancel test waits for.
            m_server.Serve(name + ".torrent", TestServer.MakeTorrent(name, data, 65536));
            m_server.Serve(name, seeded, true, stallAfter);
        }

        private IDownloadManager Manager()
        {
            TorrentManager.P2PInit();
            return DownloadManagerFactory.Instance.GetDownloadService(new TorrentFetchType());
        }

        private FetchInfo Run(IDownloadManager manager, string name)
        {
            // The data URL is passed as the fallback, and the manager fetches the file through it.
            return TestServer.Run(manager, m_server.Url + name + ".torrent", m_server.Url + name);
        }

        [Fact]
        public void DownloadTakesTheDataFromTheWebSeed()
        {
            byte[] data = TestServer.RandomBytes(200000);
            ServeTorrent("got.bin", data, data);
            // The seed for bad.bin holds 200001 other bytes than the torrent describes, so that
            // download must abort.
            ServeTorrent("bad.bin", data, TestServer.RandomBytes(200001));
            IDownloadManager manager = Manager();
            try
            {
                FetchInfo fetch = Run(manager, "got.bin");
                IDownloadInfo info = fetch.FetchData.DownloadInfo;
                Assert.Equal(DownloadStatus.TERMINATED, info.Status);
                Assert.Equal(Path.Combine(m_cache, "got.bin"), info.Destination);
                Assert.Equal(data, File.ReadAllBytes(info.Destination));
                Assert.Equal(info.ContentLength, info.BytesRead);
                Assert.Equal(new[] { "started", "progress", "completed" }, TestServer.Calls(fetch).Distinct());

                fetch = Run(manager, "bad.bin");
                Assert.Equal(DownloadStatus.ABORTED, fetch.FetchData.DownloadInfo.Status);
                Assert.Equal("interrupted", TestServer.Calls(fetch).Last());

                // a torrent named apart from its data file frees its slot, so its URL runs again
                m_server.Serve("renamed.torrent", TestServer.MakeTorrent("got.bin", data, 65536));
                // Running it twice shows that the first finished run does not keep the second from
                // starting.
                for (int i = 0; i < 2; i++)
                    Assert.Equal(DownloadStatus.TERMINATED, TestServer.Run(manager, m_server.Url + "renamed.torrent", m_server.Url + "got.bin").FetchData.DownloadInfo.Status);
            }
            finally
            {
                manager.Dispose();
            }
        }

        [Fact]
        public void SeededTorrentCompletesWithoutTheServer()
        {
            // Starting from an empty cache leaves only the files written below.
            if (Directory.Exists(m_cache))
                Directory.Delete(m_cache, true);
            Directory.CreateDirectory(m_cache);
            foreach (string name in new[] { "seed1.bin", "seed2.bin" })
            {
                byte[] data = TestServer.RandomBytes(100000 + name.Length);
                File.WriteAllBytes(Path.Combine(m_cache, name), data);
                File.WriteAllBytes(Path.Combine(m_cache, name + ".torrent"), TestServer.MakeTorrent(name, data, 65536));
            }
            // The files are in place before Manager initialises the layer; the empty request log
            // below shows the job was served from them.
            IDownloadManager manager = Manager();
            try
            {
                FetchInfo fetch = TestServer.Run(manager, m_server.Url + "seed1.bin.torrent");
                Assert.Equal(DownloadStatus.TERMINATED, fetch.FetchData.DownloadInfo.Status);
                Assert.Equal(Path.Combine(m_cache, "seed1.bin"), fetch.FetchData.DownloadInfo.Destination);
                Assert.Empty(m_server.Requests);

                // once it stops seeding, the torrent is asked of the server again
                TorrentManager.StopSeeding(new[] { "seed2.bin" });
                // After StopSeeding, the torrent file is requested from the server. That path is
                // not served, so the answer is 404, the job aborts, and exactly one request is
                // logged.
                fetch = TestServer.Run(manager, m_server.Url + "seed2.bin.torrent");
                Assert.Equal(DownloadStatus.ABORTED, fetch.FetchData.DownloadInfo.Status);
                Assert.Equal(new[] { "/seed2.bin.torrent " }, m_server.Requests);
            }
            finally
            {
                manager.Dispose();
            }
        }

        [Fact]
        public void FileNameOutOfTheCacheIsRefused()
        {
            byte[] data = TestServer.RandomBytes(1000);
            // The stored name "../escaped.bin" would resolve outside the cache, so the job must
            // abort with an IOException even though the seed serves matching data.
            m_server.Serve("escape.torrent", TestServer.MakeTorrent("../escaped.bin", data, 65536));
            m_server.Serve("escaped.bin", data);
            IDownloadManager manager = Manager();
            try
            {
                FetchInfo fetch = TestServer.Run(manager, m_server.Url + "escape.torrent", m_server.Url + "escaped.bin");
                Assert.Equal(DownloadStatus.ABORTED, fetch.FetchData.DownloadInfo.Status);
                Assert.IsType<IOException>(fetch.FetchData.DownloadInfo.Error);
                Assert.Equal("interrupted", TestServer.Calls(fetch).Last());
            }
            finally
            {
                manager.Dispose();
            }
        }

        [Fact]
        public void CancelAndDisposeCloseRunningTransfers()
        {
            foreach (bool cancel in new[] { true, false })
            {
                string name = cancel ? "cancelled.bin" : "disposed.bin";
                byte[] data = TestServer.RandomBytes(200000);
                // The seed answers stall after 1000 bytes until Release is set.
                ServeTorrent(name, data, data, 1000);
                IDownloadManager manager = Manager();
                FetchInfo fetch = TestServer.Queue(manager, m_server.Url + name + ".torrent", m_server.Url + name);
                // Waiting for the first piece's range makes sure a transfer is running when it is
                // stopped.
                TestServer.WaitUntil(() => m_server.Requests.Contains("/" + name + " bytes=0-65535"));
                if (cancel)
                    manager.CancelDownloads();
                else
                    manager.Dispose();
                // The stalled answer is let go only after the manager is stopped.
                m_server.Release.Set();
                // No end callback arrives within 2 seconds, and just one data request is logged,
                // so no further piece was asked for.
                Assert.False(((ConsoleUpdateService) fetch.UpdateService).WaitForEnd(2000));
                Assert.Equal(1, m_server.Requests.Count(r => r.StartsWith("/" + name + " ")));
                if (cancel)
                    manager.Dispose();
                // Shutting down and resetting Release lets the next pass start with the layer
                // stopped and the seed stalling again.
                TorrentManager.P2PShutdown();
                m_server.Release.Reset();
            }
        }
    }
}
