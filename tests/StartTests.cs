/*
 * Checks a plain round trip to the test-connection service, and what closing the shared hosts
 * does. ShutdownTests gets the collection's Hosts through its constructor. It sets up a keep-alive
 * client holding clearance, a download hanging on a silent socket, and a patch paused on a running
 * tail process. It then closes and reopens the hosts and waits for each of the three to be
 * stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Agent.Core.Downloading;
using Agent.Core.Patching;
using Agent.ServiceCore.Downloading;
using Agent.ServiceCore.KeepAlive;
using Agent.ServiceCore.Patching;
using Agent.ServiceCore.Scanning;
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
            // A null callback gives a one-way channel, which is closed properly afterwards.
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

        /// <summary>
        /// xUnit passes in the instance shared by the "hosts" collection.
        /// </summary>
        public ShutdownTests(Hosts hosts)
        {
            this.hosts = hosts;
        }

        [Fact]
        public void ClosingTheHostsKillsTheClearedClientStopsDownloadsAndHaltsPatching()
        {
            // A callback to a client that stays while its host closes blocks the subscribers after it.
            Hosts.AbortClients();
            var first = new KeepAliveTests.Client();
            // The first keep-alive client is granted clearance; a second one asking at the same
            // time is refused.
            Assert.True(Hosts.Connect<IKeepAliveService>(first).GetClearance());
            Assert.False(Hosts.Connect<IKeepAliveService>(new KeepAliveTests.Client()).GetClearance());

            // Port 0 lets the system choose a free port. The listener never replies, so a download
            // from it hangs.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var downloader = Hosts.Connect<IDownloaderService>(new DownloadTests.Client());
            downloader.InitialiseConnection();
            downloader.GetDownloadCountByContext("ShutdownTests");
            // The job is added straight to the in-process download manager, under the same context
            // as the query above.
            var hanging = DownloadManagerService.AddJob("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/never.bin", "ShutdownTests");
            var stopped = new ManualResetEvent(false);
            hanging.OnError += job => stopped.Set();
            hanging.Start();

            var conflicting = Guid.NewGuid();
            // The installed version 1.0 against catalog 2.0 makes this entry insecure, and the
            // running tail process makes it conflict.
            ScanTests.Prepare(ScanTests.Entry(conflicting, "/S", "tail"), "P" + conflicting + "=1.0");
            var tail = Process.Start(new ProcessStartInfo("tail", "-f /dev/null") { UseShellExecute = false });
            var halted = new ManualResetEvent(false);
            Action<Guid> onHalted = id => halted.Set();
            PatchWorker.Instance.OnPatchingHalted += onHalted;
            var patcher = new ScanTests.Client();
            Hosts.Connect<IPatcherService>(patcher).InitialiseConnection();
            try
            {
                Hosts.Connect<IScannerService>(new ScanTests.Client()).StartScan();
                // The patch is known to be waiting on tail before the hosts close.
                patcher.WaitFor("OnPatchingPaused " + conflicting);

                hosts.Close();
                // Reopened right away, so tests that run later in the collection find the hosts
                // open.
                hosts.Reopen();
                // Closing the hosts must send OnKilled to the client that held clearance, end the
                // hanging download through OnError, and halt the paused patch. Each wait has a
                // ten-second limit.
                first.WaitFor("OnKilled");
                Assert.True(stopped.WaitOne(10000), "stopped");
                Assert.True(halted.WaitOne(10000), "halted");
            }
            finally
            {
                // Cleanup runs even on failure: the handler is detached, the process and listener
                // are stopped, and every client channel is aborted.
                PatchWorker.Instance.OnPatchingHalted -= onHalted;
                tail.Kill();
                silent.Stop();
                Hosts.AbortClients();
            }
        }
    }
}
