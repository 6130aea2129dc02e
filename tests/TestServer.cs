/*
 * Gives the tests a small HTTP server on the loopback address, on a free port, plus helpers that
 * build test data and drive a download manager. Serve registers pages as handlers keyed by path. A
 * background thread accepts requests and hands each to the thread pool, which logs it and then
 * runs the handler or answers 404. The static helpers create a FetchInfo with a console update
 * service, queue it, and then wait on or poll that service to learn how the job ended. The
 * assembly attribute turns off parallel test runs, so tests that share cache folders and the
 * peer-to-peer layer do not overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using Melsatia.Update;
using Melsatia.Update.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melsatia.Update.Tests
{
    /// <summary>
    /// HTTP server on 127.0.0.1 for the tests: serves byte arrays by path, with byte ranges, and
    /// logs each request as "path range".
    /// </summary>
    internal class TestServer : IDisposable
    {
        private HttpListener m_listener = new HttpListener();
        private Dictionary<string, Action<HttpListenerContext>> m_pages = new Dictionary<string, Action<HttpListenerContext>>();
        public readonly List<string> Requests = new List<string>();
        public readonly ManualResetEvent Release = new ManualResetEvent(false);
        public readonly string Url;

        public TestServer()
        {
            // Binding to port 0 makes the system pick a free port; the probe is stopped again so
            // that HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint) probe.LocalEndpoint).Port + "/";
            probe.Stop();
            m_listener.Prefixes.Add(Url);
            m_listener.Start();
            // A background thread does not keep the test process alive.
            new Thread(Listen) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Serves body at path. Without a length it is sent chunked; with stallAfter, each answer
        /// stops after that many bytes until Release is set.
        /// </summary>
        public void Serve(string path, byte[] body, bool withLength = true, int stallAfter = -1)
        {
            // Registering a path again replaces its earlier handler.
            m_pages["/" + path] = context =>
            {
                // The default range is the whole body. A Range header of the form "bytes=from-" or
                // "bytes=from-to" is honoured, with the end clamped to the last index. For
                // example, "bytes=100000-" on 300001 bytes gives from 100000 and to 300000, a
                // count of 200001, and status 206.
                long from = 0, to = body.Length - 1;
                string range = context.Request.Headers["Range"];
                if (range != null)
                {
                    string[] parts = range.Substring("bytes=".Length).Split('-');
                    from = long.Parse(parts[0]);
                    if (parts[1].Length > 0)
                        to = Math.Min(to, long.Parse(parts[1]));
                    context.Response.StatusCode = 206;
                }
                int count = (int) (to - from + 1);
                if (withLength)
                    context.Response.ContentLength64 = count;
                else
                    context.Response.SendChunked = true;
                context.Response.Headers["X-Test"] = "served";
                Stream output = context.Response.OutputStream;
                // For example, stallAfter 200000 with a count of 600000 sends 200000 bytes and
                // flushes them so the client sees them, then blocks on Release, then sends the
                // remaining 400000.
                int first = stallAfter >= 0 ? Math.Min(stallAfter, count) : count;
                output.Write(body, (int) from, first);
                if (first < count)
                {
                    output.Flush();
                    Release.WaitOne();
                    output.Write(body, (int) from + first, count - first);
                }
            };
        }

        /// <summary>
        /// Returns once GetContext throws, which happens when Dispose closes the listener.
        /// </summary>
        private void Listen()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // Each answer runs on a pool thread, so a stalled page does not block accepting
                // the next request.
                ThreadPool.QueueUserWorkItem(state => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            // The lock is needed because pool threads add entries at the same time. An entry is
            // the path, a space, then the Range header or nothing, as in "/page.bin ".
            lock (Requests)
                Requests.Add(context.Request.Url.AbsolutePath + " " + context.Request.Headers["Range"]);
            try
            {
                Action<HttpListenerContext> page;
                if (m_pages.TryGetValue(context.Request.Url.AbsolutePath, out page))
                    page(context);
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
            catch (Exception)
            {
                // the client went away
            }
        }

        public void Dispose()
        {
            // Release is set before the listener closes, so stalled handlers are let go rather
            // than left waiting.
            Release.Set();
            m_listener.Close();
        }

        /// <summary>
        /// A single-file .torrent for data, bencoded.
        /// </summary>
        public static byte[] MakeTorrent(string name, byte[] data, int pieceLength)
        {
            // Writes one 20-byte SHA-1 hash per piece, and the last piece may be shorter. For
            // example, 200000 bytes in 65536-byte pieces gives 4 pieces and 80 bytes of hashes.
            MemoryStream pieces = new MemoryStream();
            using (SHA1 sha1 = SHA1.Create())
                for (int offset = 0; offset < data.Length; offset += pieceLength)
                    pieces.Write(sha1.ComputeHash(data, offset, Math.Min(pieceLength, data.Length - offset)), 0, 20);
            MemoryStream torrent = new MemoryStream();
            // Builds the bencoded text by hand, with the keys of info in sorted order. Each string
            // carries its UTF-8 byte count as a prefix, and the two trailing e bytes close the
            // info dictionary and then the outer one.
            byte[] head = Encoding.UTF8.GetBytes("d4:infod6:lengthi" + data.Length
                + "e4:name" + Encoding.UTF8.GetByteCount(name) + ":" + name + "12:piece lengthi" + pieceLength + "e6:pieces" + pieces.Length + ":");
            torrent.Write(head, 0, head.Length);
            pieces.WriteTo(torrent);
            torrent.Write(new byte[] { (byte) 'e', (byte) 'e' }, 0, 2);
            return torrent.ToArray();
        }

        public static byte[] RandomBytes(int count)
        {
            byte[] data = new byte[count];
            // Seeding the generator with count gives the same bytes for the same length on every
            // call, so only a different length yields different data.
            new Random(count).NextBytes(data);
            return data;
        }

        /// <summary>
        /// Queues one job on the manager, as a caller does, and waits for its end.
        /// </summary>
        public static FetchInfo Run(IDownloadManager manager, string url, params string[] fallbackUrls)
        {
            FetchInfo fetch = Queue(manager, url, fallbackUrls);
            Assert.True(((ConsoleUpdateService) fetch.UpdateService).WaitForEnd(30000), "no end for " + url);
            return fetch;
        }

        public static FetchInfo Queue(IDownloadManager manager, string url, params string[] fallbackUrls)
        {
            FetchInfo fetch = new FetchInfo(new Uri(url), manager.FetchType, new ConsoleUpdateService());
            fetch.FallbackUrls = fallbackUrls;
            manager.AddToFetchQueue(fetch);
            return fetch;
        }

        /// <summary>
        /// Polls up to 200 times at 50 ms, about 10 seconds, then asserts once more so that a
        /// timeout fails the test.
        /// </summary>
        public static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        public static List<string> Calls(FetchInfo fetch)
        {
            return ((ConsoleUpdateService) fetch.UpdateService).Calls;
        }
    }
}
