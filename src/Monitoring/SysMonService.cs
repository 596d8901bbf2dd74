/*
 * Relays system and software state changes to connected WCF duplex clients. InitialiseConnection
 * takes the calling client's callback channel, subscribes it to the current state object's two
 * events and records it in _callbacks. When that channel closes or faults, the handler passes it
 * to ReleaseResources, which unsubscribes it and drops it from the list. Release fetches the
 * current state again and removes the handlers from that object.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Reflection;
using Agent.Core.Monitoring;
using Agent.Core.SystemStates;

using log4net;

namespace Agent.ServiceCore.Monitoring
{
    public class SysMonService : ISysMonService
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Callback channels this instance has subscribed; used to avoid subscribing a client twice
        /// and to limit release to channels that were actually subscribed.
        /// </summary>
        private readonly List<ISysMonServiceCallback> _callbacks;

        public SysMonService()
        {
            _callbacks = new List<ISysMonServiceCallback>();
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void InitialiseConnection()
        {
            // The channel of the client making this call, which OperationContext.Current only
            // provides while a service operation is running.
            var callback = OperationContext.Current.GetCallbackChannel<ISysMonServiceCallback>();
            var state = SystemStateService.Singleton.GetCurrentState();
            
            // A callback already in the list is not subscribed again, so its handlers are not
            // added a second time and it gets each event once.
            if (!_callbacks.Contains(callback))
            {
                state.OnSystemStateChanged += callback.OnSystemStateChanged;
                state.OnSoftwareStateChanged += callback.OnSoftwareStateChanged;
                _callbacks.Add(callback);

                // Closed and Faulted come from ICommunicationObject, so a callback that does not
                // implement it gets no release hook.
                var communicationChannel = callback as ICommunicationObject;
                if (communicationChannel != null)
                {
                    communicationChannel.Closed += Channel_Closed;
                    communicationChannel.Faulted += Channel_Faulted;
                }
            }
            else
            {
                Logger.Debug("Skipping system state callback, exists");
            }

            // Runs for new and repeated connections alike, after the subscription step.
            SysMonWorker.Instance.GetSystemState();
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Channel_Faulted(object sender, EventArgs e)
        {
            // The sender is the channel itself; if it does not also implement the callback
            // interface, the cast gives null and release is skipped.
            var callback = sender as ISysMonServiceCallback;
            if (callback != null)
            {
                ReleaseResources(callback);
            }

            Logger.Debug("COMM FAULTED");
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Channel_Closed(object sender, EventArgs e)
        {
            var callback = sender as ISysMonServiceCallback;
            if (callback != null)
            {
                ReleaseResources(callback);
            }

            Logger.Debug("COMM CLOSED");
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ReleaseResources(ISysMonServiceCallback callback)
        {
            try
            {
                // The Contains check lets release run more than once for the same channel, for
                // example when both Faulted and Closed fire; the second call finds nothing to
                // remove.
                if (_callbacks.Contains(callback))
                {
                    // Handlers are removed from whatever state object is current at release time.
                    var state = SystemStateService.Singleton.GetCurrentState();
                    state.OnSystemStateChanged -= callback.OnSystemStateChanged;
                    state.OnSoftwareStateChanged -= callback.OnSoftwareStateChanged;
                    _callbacks.Remove(callback);
                    Logger.Debug("REMOVED CALLBACK");
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex.Message);
                Logger.Debug("CHANNEL ALREADY CLOSED");
            }
        }
    }
}
