using Agent.ServiceCore.KeepAlive;
using Agent.ServiceCore.Test;
using Xunit;

namespace Agent.Service.Tests
{
    [Collection("hosts")]
    public class TestConnectionTests
    {
        [Fact]
        public void InitialiseConnectionGoesThrough()
        {
            var service = Hosts.Connect<ITestConnectionService>(null);
            service.InitialiseConnection();
            ((System.ServiceModel.IClientChannel)service).Close();
        }
    }

    /// <summary>
    /// Closes the shared hosts, as the end of the start does, and opens them again.
    /// </summary>
    [Collection("hosts")]
    public class ShutdownTests
    {
        private readonly Hosts hosts;

        public ShutdownTests(Hosts hosts)
        {
            this.hosts = hosts;
        }

        [Fact]
        public void ClearanceForFirstClientAndClosingTheHostsKillsIt()
        {
            var first = new KeepAliveTests.Client();
            Assert.True(Hosts.Connect<IKeepAliveService>(first).GetClearance());
            Assert.False(Hosts.Connect<IKeepAliveService>(new KeepAliveTests.Client()).GetClearance());

            hosts.Close();
            hosts.Reopen();
            first.WaitFor("OnKilled");
        }
    }
}
