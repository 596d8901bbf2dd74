using System;
using System.Collections.Generic;
using System.Net;

namespace Agent.ServiceCore.KeepAlive
{
    /// <summary>
    /// Static and shared by every session in the process. Stored settings are keyed by "host/port".
    /// </summary>
    public static class ProxyManager
    {
        /// <summary>
        /// Keys must follow the ProxySettings.ID format. For example, host "gw" and port 8080 give
        /// "gw/8080". RemoveProxySettings and GetCredentials build the same form.
        /// </summary>
        private static readonly Dictionary<string, ProxySettings> ProxySettings;

        /// <summary>
        /// Read once from configuration in the static constructor.
        /// </summary>
        private static readonly String TEST_URL;
        /// <summary>
        /// Gets a value denoting a
        /// proxy has been detected
        /// </summary>
        public static bool ProxyDetected
        {
            // Not cached: every read builds a new request and asks the proxy again.
            get { return CheckForWebProxy(); }           
        }
        /// <summary>
        /// Adds new proxy settings
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="authenticationType"></param>
        /// <param name="networkCredential"></param>
        public static void AddNewProxySettings(string host, int port, string authenticationType, NetworkCredential networkCredential)
        {
            lock (ProxySettings)
            {
                var settings = new ProxySettings(host, port, authenticationType, networkCredential);
                // The indexer replaces an entry with the same host and port, where Dictionary.Add
                // would throw.
                ProxySettings[settings.ID] = settings;
            }
        }

        public static void AddNewProxySettings(ProxySettings proxySettings)
        {
            lock (ProxySettings)
            {
                ProxySettings[proxySettings.ID] = proxySettings;
            }
        }

        /// <summary>
        /// Removes a proxy with a given host and
        /// port.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        public static void RemoveProxySettings(string host, string port)
        {            
            // The port is text here, so "08080" builds "gw/08080" and will not match a stored
            // "gw/8080".
            var id = host + "/" + port;

            lock (ProxySettings)
            {
                if (ProxySettings.ContainsKey(id))
                {
                    ProxySettings.Remove(id);
                }
            }
        }

        /// <summary>
        /// Gets a NetworkCredential corresponding to
        /// a proxy with a given url (null if none available).
        /// </summary>
        /// <param name="proxyUri"></param>        
        /// <returns></returns>
        public static NetworkCredential GetCredentials(Uri proxyUri)
        {
            lock (ProxySettings)
            {
                //look for a proxy based on the host and whether
                //credentials are required.
                NetworkCredential result = null;

                // Uri.Port supplies the scheme default when the URI has none. Key comparison is
                // case-sensitive.
                var id = proxyUri.Host + "/" + proxyUri.Port;

                if (ProxySettings.ContainsKey(id))
                {
                    result = ProxySettings[id].NetworkCredential;
                }

                return result;
            }
        }

        /// <summary>
        /// Attempts to complete a request to a web resource that
        /// is known to be accessible thus determining the presence
        /// of a local proxy.
        /// </summary>
        /// <returns></returns>
        private static bool CheckForWebProxy()
        {
            //assume no proxy
            var proxyDetected = false;

            //initialse http webrequest            
            HttpWebRequest client = (HttpWebRequest) WebRequest.Create(TEST_URL);

            //confirm if a proxy exists
            if (client.Proxy != null)
            {
                // GetProxy returns the destination itself when no proxy applies. Uri's != compares
                // by value, not by reference.
                var proxyAddress = client.Proxy.GetProxy(client.RequestUri);

                //detect if a proxy is being used
                proxyDetected = proxyAddress != client.RequestUri;
            }

            return proxyDetected;
        }

        /// <summary>
        /// Queries the test web resource for a simple web page. The resource is 
        /// known to be accessible. Lack of connection to the
        /// resource means there was a problem with the credentials.  
        /// </summary>
        public static bool CheckCredentials()
        {
            //assume credentails are correct
            bool result = true;

            //initialse http webrequest            
            HttpWebRequest client = (HttpWebRequest)WebRequest.Create(TEST_URL);

            //set a timeout on the request
            client.Timeout = 10000;

            // Only a 407 marks the credentials bad. Timeouts, name failures and other status codes
            // leave the result true.
            try
            {
                //confirm if a proxy exists
                if (client.Proxy != null)
                {
                    var proxyAddress = client.Proxy.GetProxy(client.RequestUri);

                    //detect if a proxy is being used
                    if (proxyAddress != client.RequestUri)
                    {
                        //retrieve any credentials based on the url
                        NetworkCredential networkCredential = ProxyManager.GetCredentials(proxyAddress);

                        //if a valid url is returned set the proxy to use it
                        if (null != networkCredential)
                        {
                            client.Proxy.Credentials = ProxyManager.GetCredentials(proxyAddress);
                        }
                    }
                }

                client.GetResponse().Close();
            }
            catch (WebException wex)
            {
                // wex.Response is null when no response came back, for example on a timeout.
                using (var errorResult = (HttpWebResponse) wex.Response)
                {
                    //only interested in a 407                
                    if (errorResult != null && errorResult.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)                        
                    {
                        //credentials are not valid
                        result = false;
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Queries the test web resource for a simple web page. The resource is 
        /// known to be accessible. 
        /// </summary>
        public static bool CanBypassProxy()
        {
            bool result = false;

            HttpWebRequest client = (HttpWebRequest)WebRequest.Create(TEST_URL);

            client.Timeout = 10000;

            // A null Proxy forces a direct connection, ignoring the system proxy settings.
            client.Proxy = null;

            try
            {
                //attempt a direct request
                client.GetResponse().Close();
                // Any successful response means the proxy can be bypassed. Every WebException
                // leaves the result false.
                result = true;
            }
            catch (WebException wex)
            {
                using (var errorResult = (HttpWebResponse)wex.Response)
                {
                    //only interested in a 407                
                    if (errorResult != null && errorResult.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        //credentials are not valid
                        result = false;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Queries the test web resource for a simple web page. The resource is 
        /// known to be accessible. 
        /// supplies the default credentials
        /// </summary>
        public static bool CanUseDefaultCredentials()
        {
            var client = (HttpWebRequest)WebRequest.Create(TEST_URL);

            client.Timeout = 10000;

            // With no proxy configured, this returns false without sending a request.
            if (client.Proxy == null)
            {
                return false;
            }

            var result = false;

            client.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;   

            try
            {
                //attempt the request through the proxy
                client.GetResponse().Close();

                // True only if the request completes. Any WebException leaves the result false.
                result = true;
            }
            catch (WebException wex)
            {
                using (var errorResult = (HttpWebResponse)wex.Response)
                {
                    //only interested in a 407                
                    if (errorResult != null && errorResult.StatusCode != HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        result = false;
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Sets the proxy servers credentials to
        /// the logged on users default credentials
        /// </summary>
        public static void UseDefaultCredentials()
        {
            // Sets credentials on the process-wide default proxy, so later requests that use it
            // are affected too.
            WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;   
        }

        /// <summary>
        /// Bypass the proxy.
        /// </summary>
        public static void BypassProxy()
        {
            // A null default proxy makes later WebRequests in this process connect directly unless
            // they set Proxy themselves.
            WebRequest.DefaultWebProxy = null;   
        }

        /// <summary>
        /// Runs before the first use of any member. If reading the configuration throws, every
        /// later use fails with TypeInitializationException.
        /// </summary>
        static ProxyManager()
        {
            ProxySettings = new Dictionary<string, ProxySettings>();

            TEST_URL = Config.Settings.Proxies.CSISAgentUrl;
        }
    }
}
