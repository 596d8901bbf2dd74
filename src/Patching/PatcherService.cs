/*
 * Forwards patching progress from the shared PatchWorker to WCF duplex clients, and stops the
 * worker's process monitoring when the service host closes or faults. The constructor reaches the
 * host through OperationContext.Current, so it has to run inside an operation context.
 * InitialiseConnection subscribes the calling client's callback to seven worker events and hooks
 * its channel's Faulted and Closed events. Those handlers pass the channel to ReleaseResources,
 * which removes the same seven handlers. No list of clients is kept, so the worker's events hold
 * the only references to the callbacks.
 */
using System;
using System.ServiceModel;

using Agent.Core.Patching;

using log4net;


namespace Agent.ServiceCore.Patching
{
    public class PatcherService : IPatcherService
    {
        #region Methods
        

        /// <summary>
        /// Each new service instance runs this against the same host.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private PatcherService()
        {
            // The handlers are static, so removing before adding matches any earlier subscription
            // and leaves exactly one Closing and one Faulted handler on the host, however many
            // instances are created.
            OperationContext.Current.Host.Closing -= Host_Closing;
            OperationContext.Current.Host.Closing += Host_Closing;
            OperationContext.Current.Host.Faulted -= Host_Faulted;
            OperationContext.Current.Host.Faulted += Host_Faulted;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void InitialiseConnection()
        {
            // Within one operation, each call to GetPatcherServiceCallback returns the channel of
            // the same calling client, so all seven subscriptions target that client.
            var worker = PatchWorker.Instance;
            worker.OnPatchingStarted+= GetPatcherServiceCallback().OnPatchingStarted;
            worker.OnPatchingCompleted+= GetPatcherServiceCallback().OnPatchingCompleted;
            worker.OnPatchingError+= GetPatcherServiceCallback().OnPatchingError;
            worker.OnPatchingHalted+= GetPatcherServiceCallback().OnPatchingHalted;
            worker.OnPatchListPopulated+= GetPatcherServiceCallback().OnPatchListPopulated;
            worker.OnPatchingPaused+= GetPatcherServiceCallback().OnPatchingPaused;
            worker.OnPatchingConflicted += GetPatcherServiceCallback().OnPatchingConflicted;
            
            // Only a channel that implements ICommunicationObject can report Faulted or Closed and
            // so get its handlers removed later.
            var communicationChannel = GetPatcherServiceCallback() as ICommunicationObject;
            if (communicationChannel != null)
            {
                communicationChannel.Faulted += CommunicationObjectFaulted;
                communicationChannel.Closed += Channel_Closed;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Channel_Closed(object sender, EventArgs e)
        {
            // The sender is the client's channel, cast back to the callback interface to find the
            // handlers to remove.
            var callback = sender as IPatcherServiceCallback;
            ReleaseResources(callback);
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void CommunicationObjectFaulted(object sender, EventArgs e)
        {
            var callback = sender as IPatcherServiceCallback;
            ReleaseResources(callback);
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static IPatcherServiceCallback GetPatcherServiceCallback()
        {
            return OperationContext.Current.GetCallbackChannel<IPatcherServiceCallback>();
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ReleaseResources(IPatcherServiceCallback patcherServiceCallback)
        {
            // Each removal names the same callback method used at subscription, so the delegates
            // match the ones added. With default event accessors, removing a handler that is no
            // longer present does nothing, so a second release after Faulted and then Closed has
            // no effect.
            var worker = PatchWorker.Instance;
            worker.OnPatchingStarted -= patcherServiceCallback.OnPatchingStarted;
            worker.OnPatchingCompleted -= patcherServiceCallback.OnPatchingCompleted;
            worker.OnPatchingError -= patcherServiceCallback.OnPatchingError;
            worker.OnPatchingHalted -= patcherServiceCallback.OnPatchingHalted;
            worker.OnPatchListPopulated -= patcherServiceCallback.OnPatchListPopulated;
            worker.OnPatchingPaused -= patcherServiceCallback.OnPatchingPaused;
            worker.OnPatchingConflicted -= patcherServiceCallback.OnPatchingConflicted;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Host_Closing(object sender, EventArgs e)
        {
            // Closing and Faulted share this action: in either case the worker stops its process
            // monitoring.
            PatchWorker.Instance.StopProcessMonitoring();
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Host_Faulted(object sender, EventArgs e)
        {
            PatchWorker.Instance.StopProcessMonitoring();
        }

        #endregion
    }
}
