/*
 * Connects WCF duplex clients to the shared ScanWorker and lets them start or cancel a scan.
 * InitialiseConnection subscribes the caller's callback channel to the worker's started,
 * completed, progress and cancelled events and records it in _callbacks. The channel's Closed and
 * Faulted events then lead to ReleaseResources, which unsubscribes it and removes it. StartScan
 * and CancelScan act only when the worker is in the matching state. Because instances are per
 * session, each session has its own callback list while the worker and its events are shared.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Reflection;

using Agent.Core.Helpers;
using Agent.Core.Scanning;

using log4net;

namespace Agent.ServiceCore.Scanning
{
    /// <summary>
    /// PerSession gives each client session its own instance and list; Reentrant lets the service
    /// accept calls while one of its callbacks is outstanding.
    /// </summary>
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.PerSession, 
        ConcurrencyMode = ConcurrencyMode.Reentrant
        )]
    public class ScannerService : IScannerService
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Channels this instance has subscribed, checked to prevent double subscription and to
        /// limit release to channels that were subscribed.
        /// </summary>
        [ThreadStatic]
        private readonly List<IScannerServiceCallback> _callbacks;

        public ScannerService()
        {
            _callbacks = new List<IScannerServiceCallback>();
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void InitialiseConnection()
        {
            var callback = OperationContext.Current.GetCallbackChannel<IScannerServiceCallback>();
            // Any exception while subscribing is logged and swallowed, so the client's call
            // returns normally; subscriptions made before the failure stay in place.
            try
            {
                // A repeat call from an already recorded channel does nothing, so worker events
                // are not delivered twice to that client.
                if (!_callbacks.Contains(callback))
                {
                    ScanWorker.Instance.OnStarted += callback.OnScanStarted;
                    ScanWorker.Instance.OnCompleted += callback.OnScanCompleted;
                    ScanWorker.Instance.OnProgressChanged += callback.OnScanProgressChanged;
                    ScanWorker.Instance.OnCancelled += callback.OnScanCancelled;
                    _callbacks.Add(callback);

                    // Only an ICommunicationObject exposes Closed and Faulted, the events that
                    // trigger release.
                    var communicationChannel = callback as ICommunicationObject;
                    if (communicationChannel != null)
                    {
                        communicationChannel.Closed += Comm_Closed;
                        communicationChannel.Faulted += Comm_Faulted;
                    }

                    Logger.Debug("[CALLBACK] ADDED");
                }
            }
            catch (Exception e)
            {
                Logger.Debug("[CALLBACK INITIALIZE] " + e);
            }
        }

        /// <summary>
        /// Tries to start the scan
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void StartScan()
        {
            Logger.Debug("[CALLED] StartScan");
            Logger.Debug("[STATE] " + ScanWorker.Instance.State);
            // A start request in any state other than Idle is ignored without telling the caller;
            // for example, a second client calling StartScan during a scan has no effect.
            if (ScanWorker.Instance.State.Equals(ScanWorker.WorkerState.Idle))
            {
                ScanWorker.Instance.StartScan();
            }
        }

        /// <summary>
        /// Tries to Cancel the scan
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void CancelScan()
        {
            Logger.Debug("[CALLED] CancelScan");
            Logger.Debug("[STATE] " + ScanWorker.Instance.State);
            // Cancellation only acts while the worker is Scanning; in Idle or any other state the
            // call does nothing.
            if (ScanWorker.Instance.State.Equals(ScanWorker.WorkerState.Scanning))
            {
                ScanWorker.Instance.CancelScan();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Comm_Faulted(object sender, EventArgs e)
        {
            // The sender is the faulted channel; the cast recovers the callback whose handlers
            // must be removed.
            var callback = sender as IScannerServiceCallback;
            if (callback != null)
            {
                ReleaseResources(callback);
            }
            Logger.Debug("[COMM FAULTED] List Size" + sender);
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Comm_Closed(object sender, EventArgs e)
        {
            var callback = sender as IScannerServiceCallback;
            if (callback != null)
            {
                ReleaseResources(callback);
            }
            Logger.Debug("[COMM CLOSED]");
        }

        /* MONITORING HELPER FUNCTIONS */
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ReleaseResources(IScannerServiceCallback callback)
        {
            try
            {
                // The Contains guard lets a release triggered by both Faulted and Closed for one
                // channel unsubscribe only once.
                if (_callbacks.Contains(callback))
                {
                    ScanWorker.Instance.OnStarted -= callback.OnScanStarted;
                    ScanWorker.Instance.OnCompleted -= callback.OnScanCompleted;
                    ScanWorker.Instance.OnProgressChanged -= callback.OnScanProgressChanged;
                    ScanWorker.Instance.OnCancelled -= callback.OnScanCancelled;
                    _callbacks.Remove(callback);
                    Logger.Debug("[CALLBACK] REMOVED");
                }
            }
            catch (Exception e)
            {
                Logger.Debug("[RELEASE CALLBACK FAILED] " + e);
            }
        }
    }
}
