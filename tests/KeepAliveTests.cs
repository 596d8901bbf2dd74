/*
 * Checks the keep-alive service's proxy diagnosis and credential checks, first with no default
 * proxy and then through the loopback proxy script. WebRequest.DefaultWebProxy is process-wide, so
 * the test swaps it and restores the saved value in a finally block.
 */
using System.Collections.Generic;
using System.Net;
using Agent.Core.Configuration;
using Agent.ServiceCore.KeepAlive;
using Xunit;

namespace Agent.Service.Tests
{
    [Collection("hosts")]
    public class KeepAliveTests
    {
        /// <summary>
        /// Records the one callback of the keep-alive contract as "OnKilled".
        /// </summary>
        public class Client : Recorder, IKeepAliveServiceCallback
        {
            public void OnKilled()
            {
                Add("OnKilled");
            }
        }

        [Fact]
        public void ProxyDiagnosticAndCredentials()
        {
            // Saved because the proxy setting is process-wide and later tests depend on it.
            var saved = WebRequest.DefaultWebProxy;
            try
            {
                // With no default proxy, even the right credentials are refused and the diagnosis
                // is only NOPROXY.
                WebRequest.DefaultWebProxy = null;
                var direct = Hosts.Connect<IKeepAliveService>(new Client());
                Assert.False(direct.SetProxy("127.0.0.1", "8751", Hosts.ProxyUser, Hosts.ProxyPassword));
                Assert.Equal(new List<ProxyStatus> { ProxyStatus.NOPROXY }, direct.GetProxyDiagnostic());

                WebRequest.DefaultWebProxy = new ExplicitWebProxy("127.0.0.1", 8751);
                IKeepAliveService proxied = null;
                // Each session probes anew; a probe's response left open would hold a connection.
                for (var session = 0; session < 3; session++)
                {
                    proxied = Hosts.Connect<IKeepAliveService>(new Client());
                    // Every session must give the same answer: the proxy asks for credentials and
                    // can be bypassed.
                    Assert.Equal(new List<ProxyStatus> { ProxyStatus.CREDENTIALSREQUIRED, ProxyStatus.CANBYPASS }, proxied.GetProxyDiagnostic());
                }
                // An empty port is refused although the user and password are right.
                Assert.False(proxied.SetProxy("127.0.0.1", "", Hosts.ProxyUser, Hosts.ProxyPassword));
                Assert.False(proxied.SetProxy("127.0.0.1", "8751", Hosts.ProxyUser, "wrong"));
                // Only the right user, password and port are accepted.
                Assert.True(proxied.SetProxy("127.0.0.1", "8751", Hosts.ProxyUser, Hosts.ProxyPassword));
                // Setting the same values a second time still succeeds.
                Assert.True(proxied.SetProxy("127.0.0.1", "8751", Hosts.ProxyUser, Hosts.ProxyPassword));
                // A wrong password is refused even right after the right one was accepted.
                Assert.False(proxied.SetProxy("127.0.0.1", "8751", Hosts.ProxyUser, "wrong"));
            }
            finally
            {
                WebRequest.DefaultWebProxy = saved;
            }
        }
    }
}
