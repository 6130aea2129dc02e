// Stand-in for the outside BitTorrent client library, which no registry serves: see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BitTorrent
{
    /// <summary>
    /// A single-file .torrent as read: the name, length, piece length and piece hashes of its
    /// info dictionary, decoded from bencode.
    /// </summary>
    public class TorrentFile
    {
        internal string Name;
        internal long Length;
        internal long PieceLength;
        internal byte[] Pieces;

        internal int PieceCount
        {
            get { return Pieces.Length / 20; }
        }

        internal static TorrentFile Read(string path)
        {
            return Parse(File.ReadAllBytes(path));
        }

        internal static TorrentFile Parse(byte[] data)
        {
            int pos = 0;
            Dictionary<string, object> info = (Dictionary<string, object>) ((Dictionary<string, object>) Decode(data, ref pos))["info"];
            TorrentFile torrent = new TorrentFile();
            torrent.Name = Encoding.UTF8.GetString((byte[]) info["name"]);
            torrent.Length = (long) info["length"];
            torrent.PieceLength = (long) info["piece length"];
            torrent.Pieces = (byte[]) info["pieces"];
            if (torrent.PieceLength <= 0 || torrent.PieceCount != (torrent.Length + torrent.PieceLength - 1) / torrent.PieceLength)
            {
                throw new InvalidDataException("Pieces do not match the length of " + torrent.Name);
            }
            return torrent;
        }

        /// <summary>
        /// Decodes one bencoded value: an integer as long, a string as byte[], a list as
        /// List&lt;object&gt; and a dictionary as Dictionary&lt;string, object&gt;.
        /// </summary>
        private static object Decode(byte[] data, ref int pos)
        {
            byte b = data[pos];
            if (b == 'i')
            {
                int end = Array.IndexOf(data, (byte) 'e', pos);
                long value = long.Parse(Encoding.ASCII.GetString(data, pos + 1, end - pos - 1));
                pos = end + 1;
                return value;
            }
            if (b == 'l' || b == 'd')
            {
                pos++;
                List<object> list = new List<object>();
                Dictionary<string, object> dict = new Dictionary<string, object>();
                while (data[pos] != 'e')
                {
                    if (b == 'l')
                    {
                        list.Add(Decode(data, ref pos));
                    }
                    else
                    {
                        string key = Encoding.UTF8.GetString((byte[]) Decode(data, ref pos));
                        dict[key] = Decode(data, ref pos);
                    }
                }
                pos++;
                return b == 'l' ? (object) list : dict;
            }
            int colon = Array.IndexOf(data, (byte) ':', pos);
            if (colon < 0)
            {
                throw new InvalidDataException("Not bencode at " + pos);
            }
            int length = int.Parse(Encoding.ASCII.GetString(data, pos, colon - pos));
            byte[] bytes = new byte[length];
            Array.Copy(data, colon + 1, bytes, 0, length);
            pos = colon + 1 + length;
            return bytes;
        }
    }
}
