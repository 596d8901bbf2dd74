/*
 * Bridges download jobs kept by DownloadManagerService to WCF clients over duplex callbacks. A
 * client calls InitialiseConnection, which records its callback channel, wires it to the progress,
 * completion and error events of every existing job, and subscribes OnJobAdded so jobs created
 * later get wired the same way. When that channel closes or faults, RemoveClient drops the client,
 * unsubscribes OnJobAdded and unhooks the client from all current jobs. Closing or faulting of the
 * service host shuts the download manager down.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Agent.Core.Downloading;
using CSIS.DownloadManager.Lib;
using CSIS.DownloadManager.Lib.FileDownloads;

namespace Agent.ServiceCore.Downloading
{
    /// <summary>
    /// PerSession gives each client session its own instance and client list; Reentrant lets calls
    /// be accepted while the service is itself calling back into a client.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession,  ConcurrencyMode = ConcurrencyMode.Reentrant)]    
    public class DownloaderService : IDownloaderService
    {
        #region "Constructors and Destructors"

        /// <summary>
        /// Reads OperationContext.Current, so it only works when built inside a WCF operation call.
        /// </summary>
        private DownloaderService()
        {
            _connectedClients = new List<IDownloaderServiceCallback>();

            //attach delegates to Operation Context
            // The handlers are static, so removing them first keeps one of each on the host
            // however many session instances are created.
            OperationContext.Current.Host.Closing -= Host_Closing;
            OperationContext.Current.Host.Closing += Host_Closing;
            OperationContext.Current.Host.Faulted -= Host_Faulted;
            OperationContext.Current.Host.Faulted += Host_Faulted;
        }

        /// <summary>
        /// Callback channels of this session's clients; every access is made under a lock on the
        /// list itself.
        /// </summary>
        private readonly List<IDownloaderServiceCallback> _connectedClients;

        #endregion

        #region "Private Methods"

        #region "Private Methods - Property Getter"

        private static IDownloaderServiceCallback CurrentConnectedClient
        {
            get { return OperationContext.Current.GetCallbackChannel<IDownloaderServiceCallback>(); }
        }

        #endregion

        #endregion

        #region Implementation of IDownloaderService

        /// <summary>
        /// Initialises communication between the service client
        /// and the agent core.
        /// </summary>
        public void InitialiseConnection()
        {
            lock (_connectedClients)
            {
                _connectedClients.Add(CurrentConnectedClient);
            }

            // Hooking jobs that already exist lets a client connecting mid-download still get
            // their progress.
            List<FileDownloadJob> existingJobs = DownloadManagerService.GetAllJobs();

            foreach (FileDownloadJob job in existingJobs)
            {
                job.OnProgressChanged += CurrentConnectedClient.OnDownloadProgressChanged;
                job.OnCompleted += CurrentConnectedClient.OnDownloadCompleted;
                job.OnError += CurrentConnectedClient.OnDownloadError;
            }

            // A WCF callback proxy is also the channel object, so its Closed and Faulted events
            // drive the cleanup in RemoveClient.
            var channel = CurrentConnectedClient as ICommunicationObject;
            if (channel != null)
            {
                channel.Closed += ServiceChannel_Closed;
                channel.Faulted += ServiceChannel_Faulted;
            }

            // Jobs added from now on reach OnJobAdded, which wires them to every client in
            // _connectedClients.
            DownloadManagerService.SubscribeOnJobAddedMethod(OnJobAdded);
        }

        /// <summary>
        /// Returns the count of all the downloads associated with
        /// a specific context
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public int GetDownloadCountByContext(string context)
        {
            return DownloadManagerService.GetDownloadCountByContext(context);
        }

        #endregion
        
        #region "Event Handlers"

        void ServiceChannel_Faulted(object sender, EventArgs e)
        {
            RemoveClient(sender);
        }

        private void ServiceChannel_Closed(object sender, EventArgs e)
        {
            RemoveClient(sender);
        }

        private void RemoveClient(object sender)
        {
            // Sender is the channel added by InitialiseConnection; if both Closed and Faulted
            // fire, the Contains check makes the second call do nothing.
            var clientCallback = (IDownloaderServiceCallback)sender;

            lock (_connectedClients)
            {
                if (_connectedClients.Contains(clientCallback))
                {
                    _connectedClients.Remove(clientCallback);
                    DownloadManagerService.UnsubscribeOnJobAddedMethod(OnJobAdded);

                    List<FileDownloadJob> existingJobs = DownloadManagerService.GetAllJobs();

                    // Only jobs still listed by the manager are unhooked.
                    foreach (FileDownloadJob job in existingJobs)
                    {
                        job.OnProgressChanged -= clientCallback.OnDownloadProgressChanged;
                        job.OnCompleted -= clientCallback.OnDownloadCompleted;
                        job.OnError -= clientCallback.OnDownloadError;
                    }
                }
            }
        }
       
        void OnJobAdded(object job)
        {
            lock (_connectedClients)
            {
                // Jobs arrive as object; anything other than a FileDownloadJob throws
                // InvalidCastException here.
                var downloadJob = (FileDownloadJob)job;

                foreach (IDownloaderServiceCallback client in _connectedClients)
                {
                    downloadJob.OnProgressChanged += client.OnDownloadProgressChanged;
                    downloadJob.OnError += client.OnDownloadError;
                    downloadJob.OnCompleted += client.OnDownloadCompleted;
                }
            }
        }

        // shutdown the download manager if the service closes
        static void Host_Closing(object sender, EventArgs e)
        {
            DownloadManagerService.ShutDown();
        }

        static void Host_Faulted(object sender, EventArgs e)
        {
            DownloadManagerService.ShutDown();
        }

        #endregion
    }
}
