/*
 * Starts the loopback servers and the service hosts that every test in the "hosts" collection
 * shares, and gives tests client channels and a way to wait for callbacks. The Hosts constructor
 * compiles the stub tools into the update-server folder, starts a Python HTTP server for that
 * folder and a proxy script, waits until each port accepts connections, and then opens the service
 * hosts. Connect reads each contract's address from the services section of the configuration and
 * records every channel in one static list, so AbortClients can drop them all at once. Recorder
 * queues callback texts and lets a test wait for the first one that starts with a prefix.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Agent.ServiceCore;
using Xunit;

namespace Agent.Service.Tests
{
    /// <summary>
    /// The hosts as the start opens them, with the server replacements on loopback.
    /// </summary>
    public class Hosts : IDisposable
    {
        /// <summary>
        /// The proxy script is started with these credentials, and the tests use them as the right
        /// pair.
        /// </summary>
        public const string ProxyUser = "agent";
        public const string ProxyPassword = "secret";
        /// <summary>
        /// Resolved once, when the type is first used, by walking up from the test binaries; the
        /// servers, the builds and the tests all read their files below it.
        /// </summary>
        public static readonly string Stubs = FindStubs();

        /// <summary>
        /// Static, so AbortClients can reach channels opened by any test class, not only through
        /// the fixture instance.
        /// </summary>
        private static readonly List<ICommunicationObject> Clients = new List<ICommunicationObject>();

        /// <summary>
        /// The Python processes started by StartServer, which Dispose kills.
        /// </summary>
        private readonly List<Process> servers = new List<Process>();

        /// <summary>
        /// The steps run in order: three builds, two servers that must answer on their ports, and
        /// only then the hosts. A failing build or a server that stays silent throws here, so the
        /// fixture fails before any test runs.
        /// </summary>
        public Hosts()
        {
            // The REMOVAL_TOOL define builds a different variant of the same Tool.cs source.
            BuildTool("-define:REMOVAL_TOOL", "removal-tool.exe");
            BuildTool("", "installer.exe");
            BuildTool("", "agent-setup.exe");
            StartServer("-m http.server 8750 --bind 127.0.0.1 --directory " + Path.Combine(Stubs, "update-server"), 8750);
            StartServer(Path.Combine(Stubs, "proxy", "proxy.py") + " 8751 " + ProxyUser + " " + ProxyPassword, 8751);
            // Replaced by Reopen, so Close acts on the list from the latest open.
            Open = Program.OpenHosts();
        }

        public List<ServiceHost> Open { get; private set; }

        public void Close()
        {
            Program.CloseHosts(Open);
        }

        /// <summary>
        /// Meant to follow Close: it opens a new set of hosts and forgets the list it replaces.
        /// </summary>
        public void Reopen()
        {
            Open = Program.OpenHosts();
        }

        /// <summary>
        /// Closes the hosts before killing the servers. A server that has already exited is
        /// skipped.
        /// </summary>
        public void Dispose()
        {
            Close();
            foreach (var server in servers)
            {
                if (!server.HasExited)
                {
                    server.Kill();
                }
            }
        }

        /// <summary>
        /// A duplex channel to the endpoint of the contract, as the UI opens it.
        /// </summary>
        public static T Connect<T>(object callback)
        {
            // Clients reach the same endpoint address that the matching service host is configured
            // with.
            var address = new EndpointAddress(Address(typeof(T)));
            var binding = new NetTcpBinding(SecurityMode.None);
            // With a null callback a plain one-way channel is built; otherwise a duplex one, whose
            // callbacks arrive on the given object.
            var channel = callback == null
                ? new ChannelFactory<T>(binding, address).CreateChannel()
                : new DuplexChannelFactory<T>(new InstanceContext(callback), binding, address).CreateChannel();
            // Every channel is kept so AbortClients can abort it later; nothing else removes it.
            Clients.Add((ICommunicationObject)channel);
            return channel;
        }

        /// <summary>
        /// Drops the clients connected so far, as an ended UI does.
        /// </summary>
        public static void AbortClients()
        {
            // Abort drops each channel at once, without the close handshake, and the list is
            // cleared so channels are not aborted twice.
            Clients.ForEach(c => c.Abort());
            Clients.Clear();
        }

        private static Uri Address(Type contract)
        {
            // Reads the service side of the configuration. The first endpoint whose contract name
            // equals the type's full name wins.
            var config = (System.ServiceModel.Configuration.ServicesSection)System.Configuration.ConfigurationManager.GetSection("system.serviceModel/services");
            foreach (System.ServiceModel.Configuration.ServiceElement service in config.Services)
            {
                foreach (System.ServiceModel.Configuration.ServiceEndpointElement endpoint in service.Endpoints)
                {
                    if (endpoint.Contract == contract.FullName)
                    {
                        return endpoint.Address;
                    }
                }
            }
            // No configured endpoint serves the contract.
            throw new ArgumentException(contract.FullName);
        }

        private static void BuildTool(string define, string name)
        {
            var source = Path.Combine(Stubs, "tools", "Tool.cs");
            // mcs compiles Tool.cs straight into the update-server directory, for example
            // -out:<stubs>/update-server/installer.exe.
            var mcs = Process.Start(new ProcessStartInfo("mcs", define + " -out:" + Path.Combine(Stubs, "update-server", name) + " " + source) { UseShellExecute = false });
            mcs.WaitForExit();
            // A failed compile fails the fixture here instead of letting a later download fail.
            Assert.Equal(0, mcs.ExitCode);
        }

        private void StartServer(string arguments, int port)
        {
            // -u makes the Python output unbuffered. The process is added to the list before the
            // wait, so Dispose kills it even if it never starts listening.
            servers.Add(Process.Start(new ProcessStartInfo("python3", "-u " + arguments) { UseShellExecute = false }));
            // Up to 100 connection attempts 100 ms apart, about ten seconds, before giving up.
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    // A successful connect proves the port is open. The probe connection is closed
                    // right away.
                    new System.Net.Sockets.TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("Server on port " + port + " did not start");
        }

        private static string FindStubs()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs one parent at a time until a directory holding "stubs" is found.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs");
        }
    }

    /// <summary>
    /// xUnit creates one Hosts for all classes marked [Collection("hosts")], disposes it after the
    /// last of them, and does not run those classes in parallel with each other.
    /// </summary>
    [CollectionDefinition("hosts")]
    public class HostsCollection : ICollectionFixture<Hosts>
    {
    }

    /// <summary>
    /// Records the callbacks a client receives, to wait for one.
    /// </summary>
    public class Recorder
    {
        /// <summary>
        /// Thread-safe, because callbacks arrive on channel threads while the test thread takes
        /// from the queue.
        /// </summary>
        private readonly BlockingCollection<string> calls = new BlockingCollection<string>();

        public void Add(string call)
        {
            calls.Add(call);
        }

        /// <summary>
        /// Waits for a call that starts with the text and returns it, dropping the calls before it.
        /// </summary>
        public string WaitFor(string start, int seconds = 20)
        {
            // Each call taken is removed from the queue, whether it matches or is skipped.
            string call;
            var skipped = new List<string>();
            var end = DateTime.Now.AddSeconds(seconds);
            // The timeout is recomputed on each pass from the shared deadline. Math.Max keeps it
            // at zero or above once the deadline passes, because -1 would mean wait forever. For
            // example, with 20 seconds and 19.9 spent, the next take waits at most 100 ms.
            while (calls.TryTake(out call, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                if (call.StartsWith(start))
                {
                    return call;
                }
                skipped.Add(call);
            }
            // The skipped calls are listed in the message to show what arrived instead.
            throw new TimeoutException("No " + start + " after " + string.Join(", ", skipped));
        }

        /// <summary>
        /// The calls not yet waited for, after a pause.
        /// </summary>
        public List<string> Rest(int waitMilliseconds)
        {
            Thread.Sleep(waitMilliseconds);
            // Enumerating the collection takes a snapshot without removing anything, so a later
            // WaitFor still sees these calls.
            return calls.ToList();
        }
    }
}
