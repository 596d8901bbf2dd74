using System;
using System.Net;

namespace Agent.Core.Configuration
{
    /// <summary>
    /// A proxy that every request goes through, whatever its destination. (Mono's WebProxy never
    /// proxies a destination on this machine.)
    /// </summary>
    public class ExplicitWebProxy : IWebProxy
    {
        private readonly Uri address;

        public ExplicitWebProxy(string host, int port)
        {
            address = new UriBuilder("http", host, port).Uri;
        }

        public ICredentials Credentials { get; set; }

        public Uri GetProxy(Uri destination)
        {
            return address;
        }

        public bool IsBypassed(Uri host)
        {
            return false;
        }
    }
}
