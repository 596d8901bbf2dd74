/*
 * Runs a per-session WCF service that relays events from the shared UpdateWorker singleton to each
 * connected client's callback channel. A client first calls InitialiseConnection, which subscribes
 * its callback to eight worker events and records it in this instance's list. When that channel
 * closes or faults, the matching handler unsubscribes the same eight events and drops the entry.
 * CheckForUpdate and StartUpdate only forward to the worker, whose events then reach every
 * subscribed client.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using Agent.Core.Updating;
using log4net;

namespace Agent.ServiceCore.Updating
{
    /// <summary>
    /// PerSession gives each client session its own instance and callbacks list. Reentrant lets the
    /// service call into the client while an operation is still in progress without deadlocking.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class UpdaterService : IUpdaterService
    {
        private static readonly ILog Log;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static UpdaterService()
        {
            RuntimeProtection.Bootstrap.Initialize();
            Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }

        private readonly List<IUpdaterServiceCallback> callbacks;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UpdaterService()
        {
            RuntimeProtection.Bootstrap.Initialize();
            callbacks = new List<IUpdaterServiceCallback>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitialiseConnection()
        {
            // OperationContext.Current is only set inside a service operation, and this call sits
            // outside the try block, so a failure here reaches the caller.
            var callback = OperationContext.Current.GetCallbackChannel<IUpdaterServiceCallback>();
            try
            {
                // Without this check, a repeated call would add each handler a second time, and
                // the client would get every event twice.
                if (!callbacks.Contains(callback))
                {
                    // The worker is a shared singleton, so these subscriptions keep the callback
                    // proxy reachable until UnregisterCallback removes them.
                    UpdateWorker.Instance.OnXMLCatalogUpdated += callback.OnXMLCatalogUpdated;
                    UpdateWorker.Instance.OnUpdateAvailable += callback.OnUpdateAvailable;
                    UpdateWorker.Instance.OnUpdateCheckCompleted += callback.OnUpdateCheckCompleted;
                    UpdateWorker.Instance.OnUpdateException += callback.OnUpdateException;
                    UpdateWorker.Instance.OnUpdateStarted += callback.OnUpdateStarted;
                    UpdateWorker.Instance.OnUpdateDownloaded += callback.OnUpdateDownloaded;
                    UpdateWorker.Instance.OnUpdateDownloadError += callback.OnUpdateDownloadError;
                    UpdateWorker.Instance.OnBloomFilterUpdated += callback.OnBloomFilterUpdated;

                    callbacks.Add(callback);

                    // Hooking Closed and Faulted gives the only cleanup path, so the worker stops
                    // raising events into a dead channel.
                    var communicationObject = callback as ICommunicationObject;
                    if (communicationObject != null)
                    {
                        communicationObject.Closed += OnCallbackChannelClosed;
                        communicationObject.Faulted += OnCallbackChannelFaulted;
                    }

                    Log.Debug("InitialiseConnection: Callback registered");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged at debug level and swallowed, so the client's call still
                // returns normally.
                Log.Debug("InitialiseConnection: Error registering callback contract, " + ex);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckForUpdate(bool notifyUser)
        {
            UpdateWorker.Instance.CheckForUpdate(notifyUser);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartUpdate()
        {
            UpdateWorker.Instance.StartUpdate();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnCallbackChannelFaulted(object sender, EventArgs e)
        {
            // The sender is the channel object registered earlier. If it does not implement the
            // callback interface, nothing is removed, but the message is still logged.
            var callback = sender as IUpdaterServiceCallback;
            if (callback != null)
            {
                UnregisterCallback(callback);
            }

            Log.Debug("InitialiseConnection_OnCallbackChannelFaulted: Dead entry removed");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnCallbackChannelClosed(object sender, EventArgs e)
        {
            var callback = sender as IUpdaterServiceCallback;
            if (callback != null)
            {
                UnregisterCallback(callback);
            }

            Log.Debug("InitialiseConnection_OnCallbackChannelClosed: Dead entry removed");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UnregisterCallback(IUpdaterServiceCallback callback)
        {
            try
            {
                // A channel can raise Faulted and then Closed. This check makes the second
                // notification a no-op instead of unsubscribing twice.
                if (callbacks.Contains(callback))
                {
                    UpdateWorker.Instance.OnXMLCatalogUpdated -= callback.OnXMLCatalogUpdated;
                    UpdateWorker.Instance.OnUpdateAvailable -= callback.OnUpdateAvailable;
                    UpdateWorker.Instance.OnUpdateCheckCompleted -= callback.OnUpdateCheckCompleted;
                    UpdateWorker.Instance.OnUpdateException -= callback.OnUpdateException;
                    UpdateWorker.Instance.OnUpdateStarted -= callback.OnUpdateStarted;
                    UpdateWorker.Instance.OnUpdateDownloaded -= callback.OnUpdateDownloaded;
                    UpdateWorker.Instance.OnUpdateDownloadError -= callback.OnUpdateDownloadError;
                    UpdateWorker.Instance.OnBloomFilterUpdated -= callback.OnBloomFilterUpdated;

                    // The entry is removed only after all eight handlers are detached, so a later
                    // InitialiseConnection with the same channel would subscribe it afresh.
                    callbacks.Remove(callback);

                    Log.Debug("InitialiseConnection_OnCallbackChannelClosed: Callback unregistered");
                }
            }
            catch (Exception ex)
            {
                Log.Debug("InitialiseConnection_OnCallbackChannelClosed: Error unregistering callback contract, " + ex);
            }
        }
    }
}
