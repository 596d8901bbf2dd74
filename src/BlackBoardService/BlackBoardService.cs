using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading.Tasks;
using Csis.Utilities;
using Csis.Utilities.BlackBoard;
using Csis.Utilities.Configuration;

namespace Agent.ServiceCore.BlackBoardService {
    /// <summary>
    /// Service class for the blackboard
    /// </summary>
    public class BlackBoardService : IBlackBoardService {
        #region Fields

        /// <summary>
        /// A logger
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BlackBoardService));

        /// <summary>
        /// A list of connected clients
        /// </summary>
        private readonly List<IBlackBoardServiceCallback> currentCallbacks;

        /// <summary>
        /// Blackboard
        /// </summary>
        private static readonly IBlackBoardBackend backend = BlackBoard.Instance;

        /// <summary>
        /// A dictionary that contains a key, value pair that links the connected clients to a list of unsubscribekeys
        /// </summary>
        private readonly Dictionary<IBlackBoardServiceCallback, List<UnsubscribeKey>> clientsToUnsubscribers;

        /// <summary>
        /// A dictionary that contains a key value pair that links a guid to the unsubscribekey
        /// </summary>
        private readonly Dictionary<Guid, UnsubscribeKey> IdToUnsubscribeKeys;

        #endregion

        /// <summary>
        /// The service call initializes the lists and dictionaries
        /// </summary>
        public BlackBoardService() {

            // These collections belong to this service instance, while the blackboard backend is
            // one static instance shared by every service instance.
            currentCallbacks = new List<IBlackBoardServiceCallback>();
            clientsToUnsubscribers = new Dictionary<IBlackBoardServiceCallback, List<UnsubscribeKey>>();
            IdToUnsubscribeKeys = new Dictionary<Guid, UnsubscribeKey>();
        }

        #region Contract implementation

        /// <summary>
        /// Initialises the connection add event listeners for when the client closes or the connection faults
        /// </summary>
        public void InitialiseConnection() {
            var currentClient = GetCallbackChannel();
            // A null channel or one already registered is skipped, so a repeated call neither
            // resets its subscription list nor attaches the close handlers twice.
            if (currentClient != null && currentCallbacks.Contains(currentClient) == false) {
                lock (currentCallbacks) {
                    currentCallbacks.Add(currentClient);
                    // The subscribe path indexes this dictionary directly, so a client must call
                    // InitialiseConnection before subscribing or it gets a KeyNotFoundException.
                    clientsToUnsubscribers[currentClient] = new List<UnsubscribeKey>();
                }
                // Closed and Faulted both lead to cleanup, so a dropped client releases its
                // subscriptions the same way as one that closes normally.
                var communication = currentClient as ICommunicationObject;
                if (communication != null) {
                    communication.Closed += ClosedEventHandler;
                    communication.Faulted += ClosedEventHandler;
                }
            }
        }
        /// <summary>
        /// Closed faulted eventhandler calls the remove client function
        /// </summary>
        /// <param name="sender">'Closed or Faulted' object</param>
        /// <param name="e">Additional arguments</param>
        private void ClosedEventHandler(object sender, EventArgs e) {
            RemoveClient(sender);
        }

        /// <summary>
        /// Remove client removes all connected callbacks
        /// </summary>
        /// <param name="o">The closed or faulted callback channel</param>
        private void RemoveClient(object o) {
            // The handlers are attached only to callback channels, so the sender is the channel
            // itself and the direct cast holds.
            var callback = (IBlackBoardServiceCallback)o;
            lock (currentCallbacks) {
                if (currentCallbacks.Contains(callback)) {
                    currentCallbacks.Remove(callback);
                }

                // Each subscription key is released on the backend and every id token that maps to
                // it is dropped.
                if (clientsToUnsubscribers.ContainsKey(callback)) {
                    foreach (var key in clientsToUnsubscribers[callback]) {
                        backend.Unsubscribe(key);
                        // Ids are collected first because removing from a Dictionary while
                        // enumerating it throws InvalidOperationException.
                        var toRemove = new List<Guid>();
                        toRemove.AddRange(IdToUnsubscribeKeys.Where(kv => kv.Value.Equals(key)).Select(idToken => idToken.Key));
                        foreach (var guid in toRemove) {
                            IdToUnsubscribeKeys.Remove(guid);
                        }
                    }
                    clientsToUnsubscribers.Remove(callback);
                }
            }
        }

        /// <summary>
        /// Gets the callback Channel
        /// </summary>
        ///<return>The callback channel</return>
        private IBlackBoardServiceCallback GetCallbackChannel() {
            // OperationContext.Current is only set while a WCF operation is running, so this must
            // be called from inside a service call.
            return OperationContext.Current.GetCallbackChannel<IBlackBoardServiceCallback>();
        }

        #region Setters

        /// <summary>
        /// Interface for setting a string value on the blackboard via a specific key
        /// </summary>
        /// <param name="bbkey">The blackboard key</param>
        /// <param name="value">the value</param>
        void IBlackBoardService.SetStringValue(BBKey bbkey, string value) {
            // Change notifications to subscribers come from the backend's SetValue, not from this
            // service.
            backend.SetValue(bbkey, value);
        }

        /// <summary>
        /// Interface for setting a boolean value on the blackboard via a specific key
        /// </summary>
        /// <param name="bbkey">The blackboard key</param>
        /// <param name="value">the value</param>
        void IBlackBoardService.SetBoolValue(BBKey bbkey, bool value) {
            backend.SetValue(bbkey, value);
        }

        /// <summary>
        /// Interface for setting an exceptionlist value on the blackboard via a specific key
        /// </summary>
        /// <param name="bbkey">The blackboard key</param>
        /// <param name="value">the value</param>
        void IBlackBoardService.SetExceptionListValue(BBKey bbkey, ExceptionList value) {
            backend.SetValue(bbkey, value);
        }

        /// <summary>
        /// Interface for setting a timespan value on the blackboard via a specific key
        /// </summary>
        /// <param name="bbkey">The blackboard key</param>
        /// <param name="value">the value</param>
        void IBlackBoardService.SetTimeSpanValue(BBKey bbkey, TimeSpan value) {
            backend.SetValue(bbkey, value);
        }

        /// <summary>
        /// Interface for setting an int value on the blackboard via a specific key
        /// </summary>
        /// <param name="bbkey">The blackboard key</param>
        /// <param name="value">the value</param>
        void IBlackBoardService.SetIntValue(BBKey bbkey, int value) {
            backend.SetValue(bbkey, value);
        }

        /// <summary>
        /// Interface for setting an IPAddress type value on the blackboard via a specific key
        /// </summary>
        /// <param name="bbkey">The blackboard key</param>
        /// <param name="value">the value</param>
        void IBlackBoardService.SetIPAddressValue(BBKey bbkey, IPAddress value) {
            backend.SetValue(bbkey, value);
        }
        #endregion

        #region Subscribers

        /// <summary>
        /// Initialises a boolean subscription on the blackboard. Via key, clientId and callback method.
        /// </summary>
        /// <param name="bbkey">The blackboard key</param>
        /// <param name="idToken">token</param>
        void IBlackBoardService.SubscribeBool(BBKey bbkey, Guid idToken) {
            // The channel is captured now because the subscription fires later, when
            // OperationContext.Current no longer refers to this call.
            var callback = GetCallbackChannel();
            var key = backend.SubscribeWithUnsubscribe(bbkey, (BlackboardSubscriptionChanged<bool>)((ct, old, value) => {
                // Notifying on a separate task keeps a slow or dead client from blocking the
                // backend. Failures are logged instead of being passed back to the setter.
                var task = Task.Factory.StartNew(() => callback.BoolSubscriptionItemChanged(bbkey, idToken, ct, old, value));
                task.WithExceptionHandling(ex => log.Error(ErrorHandlingStrategies.RemotingException, ex), Extensions.DefaultStatusLogger(log));
            }));

            // The key is filed under the channel, to be released on disconnect, and under the id
            // token, for Unsubscribe. Reusing a token overwrites its id mapping.
            PutSubscriptionToList(idToken, key);
        }

        #endregion
        #region unsubscribe
        /// <summary>
        /// Unsubscribes from a blackboard subscription
        /// </summary>
        /// <param name="idToken">Token</param>
        void IBlackBoardService.Unsubscribe(Guid idToken) {
            // An unknown token throws KeyNotFoundException. The key leaves the channel's list, so
            // RemoveClient does not release it again; the token stays, so a repeat still succeeds.
            var key = IdToUnsubscribeKeys[idToken];
            backend.Unsubscribe(key);
            clientsToUnsubscribers[GetCallbackChannel()].Remove(key);
        }

        #endregion
        #region helper
        /// <summary>
        /// Put the subscription in the lists
        /// </summary>
        /// <param name="idToken">The id token</param>
        /// <param name="key">the unsubscribe key</param>
        private void PutSubscriptionToList(Guid idToken, UnsubscribeKey key) {
            var callback = GetCallbackChannel();
            // The list exists only after InitialiseConnection on the same channel.
            clientsToUnsubscribers[callback].Add(key);
            IdToUnsubscribeKeys[idToken] = key;
        }
        #endregion
        #endregion
    }
}
