using System.Net;

namespace Agent.Core.Configuration
{
    /// <summary>
    /// Hands the UI the agent's addresses and tries proxies for it.
    /// </summary>
    public class ConfigWorker
    {
        /// <summary>
        /// The one shared instance; the constructor is private.
        /// </summary>
        public static readonly ConfigWorker Instance = new ConfigWorker();

        private ConfigWorker()
        {
        }

        public string GetFeedBackUrl()
        {
            return Config.Settings.Get("FeedBackUrl");
        }

        public string GetSupportUrl()
        {
            return Config.Settings.Get("SupportUrl");
        }

        public string GetFaqUrl()
        {
            return Config.Settings.Get("FaqUrl");
        }

        public string GetManualUrl()
        {
            return Config.Settings.Get("ManualUrl");
        }

        public string GetReleaseNotesUrl()
        {
            return Config.Settings.Get("ReleaseNotesUrl");
        }

        public string GetAlvelioUrl()
        {
            return Config.Settings.Get("AlvelioUrl");
        }

        public string GetAlvelioFeaturesUrl()
        {
            return Config.Settings.Get("AlvelioFeaturesUrl");
        }

        /// <summary>
        /// Requests the proxy test resource through the given proxy.
        /// </summary>
        /// <returns>The HTTP status code that came back, or the failure when none did</returns>
        public string TryProxy(string host, int port)
        {
            // Only WebException is caught, and only inside the try; anything thrown before it
            // reaches the caller.
            var request = (HttpWebRequest)WebRequest.Create(Config.Settings.Proxies.CSISAgentUrl);
            // Milliseconds, so 10 s; a proxy that never answers gives "Timeout" and does not hang.
            request.Timeout = 10000;
            request.Proxy = new ExplicitWebProxy(host, port);
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return ((int)response.StatusCode).ToString();
                }
            }
            catch (WebException wex)
            {
                // A proxy or server that answers with an error status still counts as an answer,
                // so its code is returned. For example, 407 comes back as "407", not as a failure.
                using (var response = wex.Response as HttpWebResponse)
                {
                    // With no response at all, the WebExceptionStatus name comes back, such as
                    // "ConnectFailure" or "Timeout".
                    return response != null ? ((int)response.StatusCode).ToString() : wex.Status.ToString();
                }
            }
        }
    }
}
