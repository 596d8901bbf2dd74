using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Agent.Core.Configuration;
using Agent.Core.Downloading;
using Agent.Core.Helpers;
using CSIS.DownloadManager.Lib.FileDownloads;
using log4net;

namespace Agent.Core.Updating
{
    /// <summary>
    /// Keeps the catalog and the bloom filter up to date from the update server, and updates the
    /// agent itself. Each event carries whether the user is to be told.
    /// </summary>
    public class UpdateWorker
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static readonly UpdateWorker Instance = new UpdateWorker();

        public const string CatalogFile = "catalog.xml";
        public const string BloomFilterFile = "bloomfilter.bin";
        public const string VersionFile = "agent-version.txt";
        public const string InstallerFile = "agent-setup.exe";

        private UpdateWorker()
        {
        }

        public event Action<bool> OnXMLCatalogUpdated;
        public event Action<bool> OnBloomFilterUpdated;
        public event Action<bool> OnUpdateAvailable;
        public event Action<bool> OnUpdateCheckCompleted;
        public event Action<bool> OnUpdateException;
        public event Action<bool> OnUpdateStarted;
        public event Action<bool> OnUpdateDownloaded;
        public event Action<bool> OnUpdateDownloadError;

        private static string ServerUrl(string file)
        {
            return new Uri(new Uri(Config.Settings.Get("UpdateServerUrl")), file).ToString();
        }

        /// <summary>
        /// Stores the served catalog and bloom filter where they changed, then compares the latest
        /// agent version with the running one.
        /// </summary>
        public void CheckForUpdate(bool notifyUser)
        {
            try
            {
                using (var client = new WebClient())
                {
                    // The catalog is stored before the filter and the version are fetched, so a
                    // later failure leaves it already updated.
                    if (Store(client, CatalogFile))
                    {
                        OnXMLCatalogUpdated.Raise(notifyUser);
                    }
                    if (Store(client, BloomFilterFile))
                    {
                        OnBloomFilterUpdated.Raise(notifyUser);
                    }
                    // Trim drops a trailing newline. Text that is not a version throws and is
                    // reported through OnUpdateException.
                    var latest = new Version(client.DownloadString(ServerUrl(VersionFile)).Trim());
                    // Compared with the version of the assembly holding this class.
                    if (latest > Assembly.GetExecutingAssembly().GetName().Version)
                    {
                        OnUpdateAvailable.Raise(notifyUser);
                    }
                }
                OnUpdateCheckCompleted.Raise(notifyUser);
            }
            catch (Exception ex)
            {
                Log.Error("The update check failed", ex);
                OnUpdateException.Raise(notifyUser);
            }
        }

        private static bool Store(WebClient client, string file)
        {
            var served = client.DownloadData(ServerUrl(file));
            var path = Path.Combine(Constants.Directories.Data, file);
            // Identical bytes are neither rewritten nor reported. A missing file always counts as
            // changed.
            if (File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(served))
            {
                return false;
            }
            File.WriteAllBytes(path, served);
            return true;
        }

        /// <summary>
        /// Downloads the agent's installer and starts it.
        /// </summary>
        public void StartUpdate()
        {
            // The update always notifies the user.
            OnUpdateStarted.Raise(true);
            var job = DownloadManagerService.AddJob(ServerUrl(InstallerFile), "AgentUpdate");
            job.OnCompleted += RunInstaller;
            job.OnError += j => OnUpdateDownloadError.Raise(true);
            job.Start();
        }

        private void RunInstaller(FileDownloadJob job)
        {
            OnUpdateDownloaded.Raise(true);
            try
            {
                // A failure to start is only logged; no event follows OnUpdateDownloaded.
                Process.Start(new ProcessStartInfo(job.FilePath, "/S") { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                Log.Error("Starting the installer " + job.FilePath + " failed", ex);
            }
        }
    }
}
