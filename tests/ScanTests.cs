/*
 * Drives scans and patching end to end. Prepare writes a catalog into the data directory and fakes
 * installed programs as Uninstall registry keys under the current user. The installers point at
 * the loopback HTTP server. Each test connects callback clients, starts a scan, and reads the
 * callbacks back through Recorder in the order they arrive. One Client type implements the
 * scanner, system-monitor and patcher callback contracts, so any of the three services can be
 * given one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Agent.Core.Configuration;
using Agent.Core.Scanning;
using Agent.Core.SystemStates;
using Agent.ServiceCore.Monitoring;
using Agent.ServiceCore.Patching;
using Agent.ServiceCore.Scanning;
using Microsoft.Win32;
using Xunit;

namespace Agent.Service.Tests
{
    [Collection("hosts")]
    public class ScanTests
    {
        /// <summary>
        /// Turns every callback into one line of text, so tests compare whole sequences of strings.
        /// </summary>
        public class Client : Recorder, IScannerServiceCallback, ISysMonServiceCallback, IPatcherServiceCallback
        {
            public void OnScanStarted() { Add("OnScanStarted"); }
            public void OnScanCancelled() { Add("OnScanCancelled"); }
            public void OnScanProgressChanged(int progress) { Add("OnScanProgressChanged " + progress); }
            public void OnScanCompleted() { Add("OnScanCompleted"); }
            /// <summary>
            /// The text is the insecure "name version" list, then " / ", then the secure list.
            /// </summary>
            public void OnSoftwareStateChanged(SystemState state) { Add("OnSoftwareStateChanged " + Names(state.InsecureSoftware) + " / " + Names(state.SecureSoftware)); }
            public void OnSystemStateChanged(SystemState state) { Add("OnSystemStateChanged " + Names(state.InsecureSoftware) + " / " + Names(state.SecureSoftware)); }
            public void OnPatchingStarted(Guid id) { Add("OnPatchingStarted " + id); }
            public void OnPatchingCompleted(Guid id, string newVersion, bool restartRequired) { Add("OnPatchingCompleted " + id + " " + newVersion); }
            public void OnPatchingError(Guid id) { Add("OnPatchingError " + id); }
            public void OnPatchingHalted(Guid id) { Add("OnPatchingHalted " + id); }
            /// <summary>
            /// Sorted by key so the text does not depend on dictionary order. Each pair prints as
            /// "[Key, Value]".
            /// </summary>
            public void OnPatchListPopulated(Dictionary<string, int> counts) { Add("OnPatchListPopulated " + string.Join(" ", counts.OrderBy(c => c.Key))); }
            public void OnPatchingPaused(Guid id, List<string> apps) { Add("OnPatchingPaused " + id + " " + string.Join(",", apps)); }
            public void OnPatchingConflicted(Guid id, List<string> apps) { Add("OnPatchingConflicted " + id + " " + string.Join(",", apps)); }

            private static string Names(List<Software> software)
            {
                return string.Join(",", software.Select(s => s.Name + " " + s.InstalledVersion));
            }
        }

        /// <summary>
        /// Current-user Uninstall key under which the fake programs are registered.
        /// </summary>
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Stores the catalog as the updater does and installs the programs ("name=version").
        /// </summary>
        public static void Prepare(string catalog, params string[] installed)
        {
            // The fragment is wrapped in a single <catalog> element.
            File.WriteAllText(Path.Combine(Constants.Directories.Data, "catalog.xml"), "<catalog>" + catalog + "</catalog>");
            // Passing false means an absent key is not an error. All fake programs from earlier
            // tests are removed first.
            Registry.CurrentUser.DeleteSubKeyTree(Uninstall, false);
            // "Example Editor=1.0" becomes a subkey named Example Editor with DisplayVersion 1.0.
            foreach (var program in installed.Select(p => p.Split('=')))
            {
                using (var key = Registry.CurrentUser.CreateSubKey(Uninstall + @"\" + program[0]))
                {
                    key.SetValue("DisplayName", program[0]);
                    key.SetValue("DisplayVersion", program[1]);
                }
            }
        }

        public static string Entry(Guid id, string arguments, string processes)
        {
            // The name is "P" plus the id, so tests register the installed program as "P<id>=1.0"
            // to match. Every entry offers version 2.0 from the stub installer. The processes
            // attribute names the processes that appear in the pause and conflict callbacks.
            return string.Format("<software id=\"{0}\" name=\"P{0}\" version=\"2.0\" installer=\"http://127.0.0.1:8750/installer.exe\" arguments=\"{1}\" processes=\"{2}\" />", id, arguments, processes);
        }

        private static T Connect<T>(Client client)
        {
            var service = Hosts.Connect<T>(client);
            // Calls InitialiseConnection through reflection, so this works for each contract that
            // has a parameterless method of that name.
            typeof(T).GetMethod("InitialiseConnection").Invoke(service, null);
            return service;
        }

        [Fact]
        public void ScanFindsTheInsecureProgramAndPatchesIt()
        {
            var catalog = File.ReadAllText(Path.Combine(Hosts.Stubs, "update-server", "catalog.xml"));
            // Keeps the software entries of the stub catalog and drops its outer element, because
            // Prepare adds its own.
            Prepare(catalog.Substring(catalog.IndexOf("<software")).Replace("</catalog>", ""), "Example Editor=1.0", "Example Viewer=5.1");
            Client scanner = new Client(), sysMon = new Client(), patcher = new Client();
            Connect<IPatcherService>(patcher);
            Connect<ISysMonService>(sysMon);
            // The first system state is taken off the queue here, so the wait after the scan
            // matches only a state sent later.
            sysMon.WaitFor("OnSystemStateChanged");

            Connect<IScannerService>(scanner).StartScan();
            // Each WaitFor("On") takes the next callback, so the array is the exact order the
            // scanner client received.
            Assert.Equal(new[] { "OnScanStarted", "OnScanProgressChanged 50", "OnScanProgressChanged 100", "OnScanCompleted" },
                new[] { scanner.WaitFor("On"), scanner.WaitFor("On"), scanner.WaitFor("On"), scanner.WaitFor("On") });
            // The state expected after the scan lists the editor at 1.0 as insecure and the viewer
            // at 5.1 as secure.
            Assert.Equal("OnSoftwareStateChanged Example Editor 1.0 / Example Viewer 5.1", sysMon.WaitFor("OnSoftwareStateChanged"));
            Assert.Equal("OnPatchListPopulated [Insecure, 1] [Secure, 1]", patcher.WaitFor("OnPatch"));
            // This id is taken from the stub catalog's entry. Patching installs catalog version
            // 2.0.
            Assert.Equal("OnPatchingStarted 5b8e8c52-3f1c-4c1e-9a63-2f4d7c1e0a11", patcher.WaitFor("OnPatch"));
            Assert.Equal("OnPatchingCompleted 5b8e8c52-3f1c-4c1e-9a63-2f4d7c1e0a11 2.0", patcher.WaitFor("OnPatch"));
        }

        [Fact]
        public void CancelWhileScanningStopsItAndAStartMeanwhileIsIgnored()
        {
            Prepare(Entry(Guid.NewGuid(), "/S", ""), "Example Editor=1.0");
            ManualResetEvent reached = new ManualResetEvent(false), release = new ManualResetEvent(false);
            // Runs on the scan thread at its first progress report: it signals that the scan has
            // got there, then blocks the scan until the test releases it.
            Action<int> hold = progress =>
            {
                reached.Set();
                release.WaitOne();
            };
            var client = new Client();
            var scanner = Connect<IScannerService>(client);
            // Subscribed directly on the in-process worker singleton, beside the service
            // callbacks.
            ScanWorker.Instance.OnProgressChanged += hold;
            try
            {
                scanner.StartScan();
                Assert.True(reached.WaitOne(10000));
                // Sent while the scan is held. The expected calls show it does not start a second
                // scan.
                scanner.StartScan();
                scanner.CancelScan();
                Thread.Sleep(1000);
            }
            finally
            {
                // Released in finally, so the scan thread is never left blocked, even when an
                // assertion above fails.
                release.Set();
                ScanWorker.Instance.OnProgressChanged -= hold;
            }
            // Rest waits two seconds more and does not consume. The scan reports progress 100 and
            // then is cancelled, with no OnScanCompleted.
            Assert.Equal(new[] { "OnScanStarted", "OnScanProgressChanged 100", "OnScanCancelled" }, client.Rest(2000));
            Assert.Equal(ScanWorker.WorkerState.Idle, ScanWorker.Instance.State);
        }

        [Fact]
        public void PatchingWaitsForConflictsAndReportsFailures()
        {
            Guid paused = Guid.NewGuid(), failing = Guid.NewGuid(), conflicted = Guid.NewGuid();
            // All three programs are installed at 1.0 against catalog version 2.0, so all three
            // are insecure. The failing entry's installer gets the extra /fail argument.
            Prepare(Entry(paused, "/S", "sleep") + Entry(failing, "/S /fail", "") + Entry(conflicted, "/S", "tail"),
                "P" + paused + "=1.0", "P" + failing + "=1.0", "P" + conflicted + "=1.0");
            var patcher = new Client();
            Connect<IPatcherService>(patcher);
            // tail -f /dev/null runs until killed, so the conflicted entry's process stays alive.
            var tail = Process.Start(new ProcessStartInfo("tail", "-f /dev/null") { UseShellExecute = false });
            // sleep 2 exits by itself after two seconds, so the paused entry can proceed once it
            // is gone.
            Process.Start(new ProcessStartInfo("sleep", "2") { UseShellExecute = false });
            try
            {
                Connect<IScannerService>(new Client()).StartScan();
                // Takes the next eight patcher callbacks in order, skipping other callback texts.
                var calls = Enumerable.Range(0, 8).Select(i => patcher.WaitFor("OnPatch")).ToList();
                Assert.Equal(new[]
                {
                    "OnPatchListPopulated [Insecure, 3] [Secure, 0]",
                    "OnPatchingPaused " + paused + " sleep",
                    "OnPatchingStarted " + paused,
                    "OnPatchingCompleted " + paused + " 2.0",
                    "OnPatchingStarted " + failing,
                    "OnPatchingError " + failing,
                    "OnPatchingPaused " + conflicted + " tail",
                    "OnPatchingConflicted " + conflicted + " tail"
                }, calls);
            }
            finally
            {
                // Killed in finally, so the process does not outlive a failed test.
                tail.Kill();
            }
        }
    }
}
