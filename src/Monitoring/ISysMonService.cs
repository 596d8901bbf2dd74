/*
 * Declares a duplex WCF contract. A client registers through one-way InitialiseConnection and then
 * receives one-way callbacks, each carrying the current SystemState, for software state and system
 * state changes.
 */
using System.ServiceModel;
using Agent.Core.SystemStates;

namespace Agent.ServiceCore.Monitoring
{
    [ServiceContract(CallbackContract = typeof(ISysMonServiceCallback))]
    public interface ISysMonService
    {
        [OperationContract(IsOneWay = true)]
        void InitialiseConnection();
    }

    public interface ISysMonServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnSoftwareStateChanged(SystemState currentSystemState);

        [OperationContract(IsOneWay = true)]
        void OnSystemStateChanged(SystemState currentSystemState);
    }
}
