using System;
using System.Net;
using System.ServiceModel;
using Csis.Utilities.BlackBoard;
using Csis.Utilities.Configuration;

namespace Agent.ServiceCore.BlackBoardService {
    /// <summary>
    /// Duplex contract: a client calls InitialiseConnection before it subscribes, and hears of the
    /// values it subscribed to through IBlackBoardServiceCallback.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IBlackBoardServiceCallback))]
    public interface IBlackBoardService {
        [OperationContract]
        void InitialiseConnection();

        [OperationContract]
        void SetStringValue(BBKey bbkey, string value);

        [OperationContract]
        void SetBoolValue(BBKey bbkey, bool value);

        [OperationContract]
        void SetExceptionListValue(BBKey bbkey, ExceptionList value);

        [OperationContract]
        void SetTimeSpanValue(BBKey bbkey, TimeSpan value);

        [OperationContract]
        void SetIntValue(BBKey bbkey, int value);

        [OperationContract]
        void SetIPAddressValue(BBKey bbkey, IPAddress value);

        [OperationContract]
        void SubscribeBool(BBKey bbkey, Guid idToken);

        /// <summary>
        /// Takes the token given to SubscribeBool, not the key.
        /// </summary>
        [OperationContract]
        void Unsubscribe(Guid idToken);
    }

    public interface IBlackBoardServiceCallback {
        /// <summary>
        /// One-way: the service sends without waiting for the client to handle the call, so a slow
        /// or gone client does not hold up the setter. A one-way operation must return void.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void BoolSubscriptionItemChanged(BBKey bbkey, Guid idToken, ChangeType ct, bool old, bool value);
    }
}
