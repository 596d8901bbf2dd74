using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Core.Configuration;
using Agent.Core.Helpers;
using CSIS.DownloadManager.Lib.FileDownloads;

namespace Agent.Core.Downloading
{
    /// <summary>
    /// The agent's downloads (removal tools, patches, agent updates), each with the context it
    /// belongs to.
    /// </summary>
    public static class DownloadManagerService
    {
        private static readonly List<FileDownloadJob> Jobs = new List<FileDownloadJob>();

        private static Action<object> onJobAdded;

        /// <summary>
        /// Adds a download into the download folder and tells the subscribers of it; the caller
        /// attaches to its events, then starts it.
        /// </summary>
        public static FileDownloadJob AddJob(string url, string context)
        {
            var job = new FileDownloadJob(url, context, Constants.Directories.Downloads);
            Action<object> subscribers;
            lock (Jobs)
            {
                Jobs.Add(job);
                subscribers = onJobAdded;
            }
            subscribers.Raise(job);
            return job;
        }

        public static List<FileDownloadJob> GetAllJobs()
        {
            lock (Jobs)
            {
                return Jobs.ToList();
            }
        }

        public static void SubscribeOnJobAddedMethod(Action<object> method)
        {
            lock (Jobs)
            {
                onJobAdded += method;
            }
        }

        public static void UnsubscribeOnJobAddedMethod(Action<object> method)
        {
            lock (Jobs)
            {
                onJobAdded -= method;
            }
        }

        public static int GetDownloadCountByContext(string context)
        {
            lock (Jobs)
            {
                return Jobs.Count(j => j.Context == context);
            }
        }

        /// <summary>
        /// Stops the running downloads.
        /// </summary>
        public static void ShutDown()
        {
            foreach (var job in GetAllJobs())
            {
                job.Stop();
            }
        }
    }
}
