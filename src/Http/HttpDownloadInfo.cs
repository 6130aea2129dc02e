/*
 * Holds the mutable progress and result of one HTTP download. It implements IDownloadInfo and adds
 * HTTP-only Headers and Bytes, which callers reach only through this concrete type. Fields have no
 * initializers, so a new instance starts with Status INACTIVE, lengths 0 and null references.
 */
using System;
using System.Collections.Specialized;

using Melsatia.Update;

namespace Melsatia.Update.Http
{
    /// <summary>
    /// Serialization covers every field, including the Exception, the header collection and the
    /// byte array.
    /// </summary>
    [Serializable()]
    public class HttpDownloadInfo : IDownloadInfo
    {
        private Uri m_strSourceUrl;
        private Uri m_UriResponseUri;

        private DownloadStatus m_objDownloadStatus;
        private long m_intContentLength;

        /// <summary>
        /// BytesRead and ContentLength are independent fields; nothing here keeps BytesRead within
        /// ContentLength.
        /// </summary>
        private long m_intBytesRead;
        private Exception m_Error;

        private string m_cachedFilePath;

        private NameValueCollection m_nvlHeaders;

        private byte[] m_bytes;

        #region accessors
        public Uri Url
        {
            get { return m_strSourceUrl; }
            set { m_strSourceUrl = value; }
        }
        public DownloadStatus Status
        {
            get { return m_objDownloadStatus; }
            set { m_objDownloadStatus = value; }
        }
        public long ContentLength
        {
            get { return m_intContentLength; }
            set { m_intContentLength = value; }
        }
        public long BytesRead
        {
            get { return m_intBytesRead; }
            set { m_intBytesRead = value; }
        }

        public Uri ResponseUrl
        {
            get { return m_UriResponseUri; }
            set { m_UriResponseUri = value; }
        }
        public NameValueCollection Headers
        {
            get { return m_nvlHeaders; }
            set { m_nvlHeaders = value; }
        }
        public byte[] Bytes
        {
            get { return m_bytes; }
            set { m_bytes = value; }
        }

        public Exception Error
        {
            get { return m_Error; }
            set { m_Error = value; }
        }
        public string Destination
        {
            get { return m_cachedFilePath; }
            set { m_cachedFilePath = value; }
        }
        #endregion
    }
}
