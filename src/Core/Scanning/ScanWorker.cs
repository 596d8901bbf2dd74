using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Agent.Core.Helpers;
using Agent.Core.Monitoring;
using Agent.Core.Patching;
using Agent.Core.SystemStates;
using Agent.Core.Updating;
using log4net;
using Microsoft.Win32;

namespace Agent.Core.Scanning
{
    /// <summary>
    /// Scans the installed software against the catalog: an installed version below the
    /// catalog's is insecure.
    /// </summary>
    public class ScanWorker
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        public static readonly ScanWorker Instance = new ScanWorker();

        public enum WorkerState
        {
            Idle,
            Scanning
        }

        /// <summary>
        /// Volatile because CancelScan writes it from another thread than the scan loop reads it
        /// on.
        /// </summary>
        private volatile bool cancelRequested;

        private ScanWorker()
        {
            State = WorkerState.Idle;
        }

        public WorkerState State { get; private set; }

        public event Action OnStarted;
        public event Action<int> OnProgressChanged;
        public event Action OnCompleted;
        public event Action OnCancelled;

        /// <summary>
        /// Starts a scan in the background.
        /// </summary>
        public void StartScan()
        {
            // Check and set under one lock, so two callers cannot both start a scan.
            lock (this)
            {
                if (State == WorkerState.Scanning)
                {
                    return;
                }
                State = WorkerState.Scanning;
                cancelRequested = false;
            }
            new Thread(Scan) { IsBackground = true }.Start();
        }

        public void CancelScan()
        {
            cancelRequested = true;
        }

        private void Scan()
        {
            OnStarted.Raise();
            try
            {
                var catalog = Catalog.Load();
                var secure = new List<Software>();
                var insecure = new List<Software>();
                var programs = new List<RegistryKey>();
                // Machine-wide and per-user installs; a program listed in both is looked at twice.
                foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                {
                    var uninstall = hive.OpenSubKey(UninstallKey);
                    if (uninstall != null)
                    {
                        // Subkeys that cannot be opened give null and are dropped.
                        programs.AddRange(uninstall.GetSubKeyNames().Select(uninstall.OpenSubKey).Where(k => k != null));
                    }
                }

                for (var i = 0; i < programs.Count; i++)
                {
                    // Checked once per program, so a cancel takes effect before the next one.
                    if (cancelRequested)
                    {
                        break;
                    }
                    var name = programs[i].GetValue("DisplayName") as string;
                    var entry = catalog.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
                    Version installed, latest;
                    // Programs not in the catalog, or without a parsable version on either side,
                    // are neither secure nor insecure but still count for progress.
                    if (entry != null && Version.TryParse(programs[i].GetValue("DisplayVersion") as string, out installed) && Version.TryParse(entry.Version, out latest))
                    {
                        var software = new Software { Id = entry.Id, Name = entry.Name, InstalledVersion = installed.ToString(), LatestVersion = entry.Version };
                        (installed < latest ? insecure : secure).Add(software);
                    }
                    // Integer percent, for example 3 of 8 gives 37; the last program gives 100.
                    // With no programs, no progress is raised.
                    OnProgressChanged.Raise(100 * (i + 1) / programs.Count);
                }

                // A cancel that arrives after the last program still cancels, and nothing is
                // stored.
                if (cancelRequested)
                {
                    State = WorkerState.Idle;
                    OnCancelled.Raise();
                    return;
                }
                SystemStateService.Singleton.GetCurrentState().SetScanResult(secure, insecure);
                // Idle before patching starts, so a new scan may start while Patch runs on its own
                // thread.
                State = WorkerState.Idle;
                OnCompleted.Raise();
                PatchWorker.Instance.Patch(insecure, secure.Count);
            }
            catch (Exception ex)
            {
                Log.Error("The scan failed", ex);
                State = WorkerState.Idle;
                OnCancelled.Raise();
            }
        }
    }
}
