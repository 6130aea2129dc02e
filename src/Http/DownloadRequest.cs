using System.Net;

using Melsatia.Settings;

namespace Melsatia.Update.Http
{
    /// <summary>
    /// Builds the web request for a download, through the proxy of the settings when one is set.
    /// </summary>
    internal class DownloadRequest
    {
        private HttpWebRequest m_request;

        private DownloadRequest(HttpWebRequest request)
        {
            m_request = request;
        }

        public static DownloadRequest Create(string url)
        {
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(url);
            WebProxy proxy = GetProxy();
            if (proxy != null)
                request.Proxy = proxy;
            return new DownloadRequest(request);
        }

        /// <summary>
        /// The settings' proxy; null leaves a request as it is.
        /// </summary>
        public static WebProxy GetProxy()
        {
            return MelsatiaAppSettings.Instance.Proxy;
        }

        public HttpWebRequest Request
        {
            get { return m_request; }
        }
    }
}
