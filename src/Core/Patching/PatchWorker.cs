using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Agent.Core.Downloading;
using Agent.Core.Helpers;
using Agent.Core.Monitoring;
using Agent.Core.SystemStates;
using Agent.Core.Updating;
using CSIS.DownloadManager.Lib;
using log4net;

namespace Agent.Core.Patching
{
    /// <summary>
    /// Patches the insecure software a scan found with the catalog's installers, waiting while a
    /// conflicting process runs.
    /// </summary>
    public class PatchWorker
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static readonly PatchWorker Instance = new PatchWorker();

        /// <summary>
        /// Volatile because it is set on the caller's thread and read in the wait loop on the patch
        /// thread.
        /// </summary>
        private volatile bool monitoringStopped;

        private PatchWorker()
        {
        }

        public event Action<Guid> OnPatchingStarted;
        public event Action<Guid, string, bool> OnPatchingCompleted;
        public event Action<Guid> OnPatchingError;
        public event Action<Guid> OnPatchingHalted;
        public event Action<Dictionary<string, int>> OnPatchListPopulated;
        public event Action<Guid, List<string>> OnPatchingPaused;
        public event Action<Guid, List<string>> OnPatchingConflicted;

        /// <summary>
        /// Patches the insecure software in the background, one program after another.
        /// </summary>
        public void Patch(List<Software> insecure, int secureCount)
        {
            // Reset before the thread starts, so a stop from an earlier run does not halt this
            // one.
            monitoringStopped = false;
            new Thread(() => PatchAll(insecure, secureCount)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops waiting for conflicting processes; the paused patch is halted.
        /// </summary>
        public void StopProcessMonitoring()
        {
            monitoringStopped = true;
        }

        private void PatchAll(List<Software> insecure, int secureCount)
        {
            OnPatchListPopulated.Raise(new Dictionary<string, int> { { "Insecure", insecure.Count }, { "Secure", secureCount } });
            // In the catalog's order.
            foreach (var entry in Catalog.Load().Where(c => insecure.Any(s => s.Id == c.Id)))
            {
                // Catalog entries that the scan did not find insecure are skipped, and insecure
                // software missing from the catalog is never patched.
                var conflicts = RunningConflicts(entry);
                if (conflicts.Count > 0)
                {
                    OnPatchingPaused.Raise(entry.Id, conflicts);
                    // Counted from when the pause began; for example, 300 gives up five minutes
                    // after.
                    var limit = DateTime.Now.AddSeconds(int.Parse(Config.Settings.Get("PatchConflictLimitSeconds")));
                    // Ends when the conflicts close, a stop is asked for, or the limit passes. A
                    // stop is seen only after the current sleep.
                    while (conflicts.Count > 0 && !monitoringStopped && DateTime.Now < limit)
                    {
                        Thread.Sleep(int.Parse(Config.Settings.Get("ProcessMonitorIntervalMilliseconds")));
                        conflicts = RunningConflicts(entry);
                    }
                    // Checked first: a stop halts the whole run and leaves later entries
                    // unpatched, even if the conflicts had cleared.
                    if (monitoringStopped)
                    {
                        OnPatchingHalted.Raise(entry.Id);
                        return;
                    }
                    // Still conflicting at the limit: this entry is skipped and the run goes on
                    // with the next.
                    if (conflicts.Count > 0)
                    {
                        OnPatchingConflicted.Raise(entry.Id, conflicts);
                        continue;
                    }
                }
                Install(entry);
            }
        }

        private static List<string> RunningConflicts(CatalogEntry entry)
        {
            // Names as GetProcessesByName takes them, without ".exe".
            return entry.Processes.Where(p => Process.GetProcessesByName(p).Length > 0).ToList();
        }

        private void Install(CatalogEntry entry)
        {
            OnPatchingStarted.Raise(entry.Id);
            try
            {
                var downloaded = new ManualResetEvent(false);
                var job = DownloadManagerService.AddJob(entry.Installer, "Patch");
                // Both handlers are attached before Start, so a fast finish is not missed. Either
                // event releases the wait.
                job.OnCompleted += j => downloaded.Set();
                job.OnError += j => downloaded.Set();
                job.Start();
                // No timeout: waits as long as the job takes to end.
                downloaded.WaitOne();
                // Needed because OnError also sets the event.
                if (job.Status != DownloadStatus.Completed)
                {
                    throw new InvalidOperationException("The installer's download failed");
                }
                using (var installer = Process.Start(new ProcessStartInfo(job.FilePath, entry.Arguments) { UseShellExecute = false }))
                {
                    installer.WaitForExit();
                    if (installer.ExitCode != 0)
                    {
                        throw new InvalidOperationException("The installer exited with " + installer.ExitCode);
                    }
                }
                // Marked patched only after the installer exits with 0.
                SystemStateService.Singleton.GetCurrentState().SetPatched(entry.Id, entry.Version);
                OnPatchingCompleted.Raise(entry.Id, entry.Version, false);
            }
            catch (Exception ex)
            {
                // Any failure ends only this entry; the run continues with the next.
                Log.Error("Patching " + entry.Name + " failed", ex);
                OnPatchingError.Raise(entry.Id);
            }
        }
    }
}
