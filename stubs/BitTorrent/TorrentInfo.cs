// Stand-in for the outside BitTorrent client library, which no registry serves: see README.md.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace BitTorrent
{
    public class TorrentErrorEventArgs : EventArgs
    {
        public TorrentErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    public class TorrentPieceEventArgs : EventArgs
    {
        public TorrentPieceEventArgs(long size)
        {
            Size = size;
        }

        /// <summary>
        /// The bytes held so far.
        /// </summary>
        public long Size { get; private set; }
    }

    public delegate void TorrentErrorEventHandler(object sender, TorrentErrorEventArgs e);

    public delegate void TorrentPieceEventHandler(object sender, TorrentPieceEventArgs e);

    public class TorrentFileEntry
    {
        public string File { get; internal set; }
    }

    /// <summary>
    /// One torrent held by the client, seeding or downloading. A download runs on its own thread,
    /// which raises the events.
    /// </summary>
    public class TorrentInfo
    {
        private TorrentFile m_torrent;
        private string m_dataPath;
        private Parameters m_parameters;
        private bool[] m_held;
        private long m_heldBytes;
        private volatile bool m_exit = false;
        private volatile HttpWebRequest m_request = null;

        public event TorrentErrorEventHandler Error;
        public event TorrentPieceEventHandler PieceUpdated;
        public event TorrentPieceEventHandler PieceCompleted;
        public event EventHandler Complete;

        internal TorrentInfo(TorrentFile torrent, string folder, Parameters parameters)
        {
            m_torrent = torrent;
            m_dataPath = Path.Combine(folder, torrent.Name);
            m_parameters = parameters;
            Files = new TorrentFileEntry[] { new TorrentFileEntry() { File = torrent.Name } };
            TotalLength = torrent.Length;
        }

        public object UserData { get; set; }

        /// <summary>
        /// The web seeds: urls of the data file.
        /// </summary>
        public string[] Rooseed { get; set; }

        public long TotalLength { get; private set; }

        public bool IsComplete { get; private set; }

        public TorrentFileEntry[] Files { get; private set; }

        /// <summary>
        /// Stops the transfer and leaves the data. It does not wait for the transfer's thread, so
        /// the event handlers that run there may call it.
        /// </summary>
        public void Exit()
        {
            m_exit = true;
            HttpWebRequest request = m_request;
            if (request != null)
                request.Abort();
        }

        public void Close()
        {
            Exit();
        }

        internal void Start()
        {
            Thread thread = new Thread(Transfer);
            thread.Name = "BitTorrent " + m_torrent.Name;
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Marks the pieces that the data file already holds, and IsComplete when it holds them all.
        /// </summary>
        internal void CheckPieces()
        {
            m_held = new bool[m_torrent.PieceCount];
            m_heldBytes = 0;
            if (!File.Exists(m_dataPath))
                return;
            using (FileStream file = new FileStream(m_dataPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                for (int i = 0; i < m_held.Length; i++)
                {
                    byte[] piece = new byte[PieceSize(i)];
                    file.Position = i * m_torrent.PieceLength;
                    m_held[i] = ReadFully(file, piece) && Matches(i, piece);
                    m_heldBytes += m_held[i] ? piece.Length : 0;
                }
            }
            IsComplete = m_heldBytes == TotalLength;
        }

        private void Transfer()
        {
            try
            {
                CheckPieces();
                // A client first announces to its tracker; this pause stands for that, and gives
                // the caller time to attach its handlers.
                Thread.Sleep(1000);
                for (int i = 0; i < m_held.Length && !m_exit; i++)
                {
                    if (m_held[i])
                        continue;
                    byte[] piece = FetchPiece(i);
                    if (m_exit)
                        return;
                    using (FileStream file = new FileStream(m_dataPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                    {
                        file.Position = i * m_torrent.PieceLength;
                        file.Write(piece, 0, piece.Length);
                    }
                    m_held[i] = true;
                    m_heldBytes += piece.Length;
                    TorrentPieceEventArgs args = new TorrentPieceEventArgs(m_heldBytes);
                    if (PieceUpdated != null)
                        PieceUpdated(this, args);
                    if (PieceCompleted != null)
                        PieceCompleted(this, args);
                }
                if (m_exit)
                    return;
                IsComplete = true;
                if (Complete != null)
                    Complete(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                if (!m_exit && Error != null)
                    Error(this, new TorrentErrorEventArgs(e));
            }
        }

        /// <summary>
        /// Asks each web seed in turn for the piece's byte range and returns the first answer whose
        /// SHA-1 matches.
        /// </summary>
        private byte[] FetchPiece(int index)
        {
            long offset = index * m_torrent.PieceLength;
            byte[] piece = new byte[PieceSize(index)];
            Exception last = null;
            foreach (string seed in Rooseed ?? new string[0])
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest) WebRequest.Create(seed);
                    if (m_parameters != null && m_parameters.proxy != null)
                        request.Proxy = m_parameters.proxy;
                    request.AddRange(offset, offset + piece.Length - 1);
                    m_request = request;
                    if (m_exit)
                        return null;
                    using (HttpWebResponse response = (HttpWebResponse) request.GetResponse())
                    {
                        Stream stream = response.GetResponseStream();
                        // A server that ignores the range sends the whole file.
                        if (response.StatusCode != HttpStatusCode.PartialContent)
                            ReadFully(stream, new byte[offset]);
                        if (ReadFully(stream, piece) && Matches(index, piece))
                            return piece;
                    }
                    last = new InvalidDataException("Piece " + index + " from " + seed + " does not match its hash");
                }
                catch (Exception e)
                {
                    if (m_exit)
                        return null;
                    last = e;
                }
                finally
                {
                    m_request = null;
                }
            }
            throw new Exception("No web seed gave piece " + index + " of " + m_torrent.Name, last);
        }

        private int PieceSize(int index)
        {
            return (int) Math.Min(m_torrent.PieceLength, m_torrent.Length - index * m_torrent.PieceLength);
        }

        private bool Matches(int index, byte[] piece)
        {
            byte[] hash;
            using (SHA1 sha1 = SHA1.Create())
                hash = sha1.ComputeHash(piece);
            for (int i = 0; i < 20; i++)
                if (hash[i] != m_torrent.Pieces[index * 20 + i])
                    return false;
            return true;
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int read = 0;
            int n;
            while (read < buffer.Length && (n = stream.Read(buffer, read, buffer.Length - read)) > 0)
                read += n;
            return read == buffer.Length;
        }
    }
}
