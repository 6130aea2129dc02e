/*
 * Runs the HTTP download managers against a local test server. The plain fetch type keeps the body
 * and headers in memory, while the chunked type writes into the web cache folder and resumes from
 * whatever part of the file is already there. Each test queues jobs through the factory, waits on
 * the console update service for the end, then checks the status, the bytes, the update callbacks
 * and the request log the server kept. Cancelling or disposing a manager mid-transfer must end the
 * job as cancelled, and a disposed manager must take no more jobs.
 */
using System;
using System.IO;
using System.Linq;

using Melsatia.Update.Example;
using Melsatia.Update.Http;
using Xunit;

namespace Melsatia.Update.Tests
{
    /// <summary>
    /// xUnit builds a fresh instance for each test, so each test gets its own server on a new port,
    /// and Dispose stops it afterwards.
    /// </summary>
    public class HttpTests : IDisposable
    {
        private TestServer m_server = new TestServer();
        /// <summary>
        /// Chunked downloads land here under the file name of their URL, which Chunked checks.
        /// </summary>
        private string m_cache = new HttpPolicy().CachePath;

        public void Dispose()
        {
            m_server.Dispose();
        }

        private IDownloadManager Manager(IFetchType type)
        {
            return DownloadManagerFactory.Instance.GetDownloadService(type);
        }

        [Fact]
        public void PlainDownloadGivesBodyAndHeaders()
        {
            byte[] body = TestServer.RandomBytes(200000);
            m_server.Serve("page.bin", body);
            IDownloadManager manager = Manager(new HttpFetchType());
            try
            {
                FetchInfo fetch = TestServer.Run(manager, m_server.Url + "page.bin");
                HttpDownloadInfo info = (HttpDownloadInfo) fetch.FetchData.DownloadInfo;
                Assert.Equal(DownloadStatus.TERMINATED, info.Status);
                Assert.Equal(body, info.Bytes);
                Assert.Equal(body.Length, info.ContentLength);
                Assert.Equal("served", info.Headers["X-Test"]);
                // Distinct collapses the repeated progress calls, so this checks the order of
                // first appearance: started, then progress, then completed.
                Assert.Equal(new[] { "started", "progress", "completed" }, TestServer.Calls(fetch).Distinct());

                // The server answers 404 for a path it does not serve, which must abort the job
                // and end with the interrupted callback.
                fetch = TestServer.Run(manager, m_server.Url + "missing.bin");
                Assert.Equal(DownloadStatus.ABORTED, fetch.FetchData.DownloadInfo.Status);
                Assert.Equal("interrupted", TestServer.Calls(fetch).Last());
            }
            finally
            {
                manager.Dispose();
            }
        }

        /// <summary>
        /// Shared body of the chunked tests. It serves the body, runs one chunked job, and checks
        /// that the job terminated, that its destination is the cache file named after the path,
        /// and that this file holds exactly the body. The manager is disposed even when an
        /// assertion fails, and the fetch is returned for further checks.
        /// </summary>
        private FetchInfo Chunked(string name, byte[] body, bool withLength = true)
        {
            m_server.Serve(name, body, withLength);
            IDownloadManager manager = Manager(new HttpChunkedFetchType());
            try
            {
                FetchInfo fetch = TestServer.Run(manager, m_server.Url + name);
                Assert.Equal(DownloadStatus.TERMINATED, fetch.FetchData.DownloadInfo.Status);
                Assert.Equal("completed", TestServer.Calls(fetch).Last());
                Assert.Equal(Path.Combine(m_cache, name), fetch.FetchData.DownloadInfo.Destination);
                Assert.Equal(body, File.ReadAllBytes(Path.Combine(m_cache, name)));
                return fetch;
            }
            finally
            {
                manager.Dispose();
            }
        }

        [Fact]
        public void ChunkedDownloadLandsInTheWebCache()
        {
            Chunked("fresh.bin", TestServer.RandomBytes(300000));
            // The log shows a first request without Range, then one range that covers all 300000
            // bytes, 0 to 299999.
            Assert.Equal(new[] { "/fresh.bin ", "/fresh.bin bytes=0-299999" }, m_server.Requests);
        }

        [Fact]
        public void ChunkedDownloadResumesAPartialFile()
        {
            byte[] body = TestServer.RandomBytes(300001);
            Directory.CreateDirectory(m_cache);
            // With the first 100000 bytes already cached, the resumed range runs from 100000 to
            // 300000, the last index of a 300001-byte body.
            File.WriteAllBytes(Path.Combine(m_cache, "part.bin"), body.Take(100000).ToArray());
            Chunked("part.bin", body);
            Assert.Equal("/part.bin bytes=100000-300000", m_server.Requests.Last());
        }

        [Fact]
        public void ChunkedDownloadOfAWholeFileReadsNothing()
        {
            byte[] body = TestServer.RandomBytes(1000);
            Directory.CreateDirectory(m_cache);
            File.WriteAllBytes(Path.Combine(m_cache, "whole.bin"), body);
            Chunked("whole.bin", body);
            // With all 1000 bytes already cached, only the first request without a range is made.
            Assert.Equal(new[] { "/whole.bin " }, m_server.Requests);
        }

        [Fact]
        public void ChunkedDownloadWithoutLengthCompletesAtItsRealSize()
        {
            // larger than the 5 MB that such a download is first sized at
            FetchInfo fetch = Chunked("nolength.bin", TestServer.RandomBytes(6000000), false);
            Assert.Equal(6000000, fetch.FetchData.DownloadInfo.ContentLength);
            Assert.Equal(6000000, fetch.FetchData.DownloadInfo.BytesRead);
        }

        [Fact]
        public void CancelAndDisposeStopARunningDownload()
        {
            // Each answer pauses after 200000 of its 600000 bytes until Release is set, so the
            // transfer is still running when it is stopped.
            m_server.Serve("slow.bin", TestServer.RandomBytes(600000), true, 200000);
            // The true pass cancels a chunked manager and the false pass disposes a plain one;
            // both must end as CANCELLED, with the interrupted callback, within 10 seconds.
            foreach (bool cancel in new[] { true, false })
            {
                IDownloadManager manager = Manager(cancel ? (IFetchType) new HttpChunkedFetchType() : new HttpFetchType());
                FetchInfo fetch = TestServer.Queue(manager, m_server.Url + "slow.bin");
                TestServer.WaitUntil(() => TestServer.Calls(fetch).Contains("progress"));
                if (cancel)
                    manager.CancelDownloads();
                else
                    manager.Dispose();
                Assert.True(((ConsoleUpdateService) fetch.UpdateService).WaitForEnd(10000));
                Assert.Equal(DownloadStatus.CANCELLED, fetch.FetchData.DownloadInfo.Status);
                Assert.Equal("interrupted", TestServer.Calls(fetch).Last());
                if (cancel)
                    manager.Dispose();
            }

            // the workers are gone: a job queued after Dispose is never taken
            int requests = m_server.Requests.Count;
            IDownloadManager disposed = Manager(new HttpFetchType());
            disposed.Dispose();
            FetchInfo late = TestServer.Queue(disposed, m_server.Url + "slow.bin");
            // A false result after one second means no end callback arrived, and the empty call
            // list shows not even started was reported.
            Assert.False(((ConsoleUpdateService) late.UpdateService).WaitForEnd(1000));
            Assert.Empty(TestServer.Calls(late));
            Assert.Equal(requests, m_server.Requests.Count);
        }
    }
}
