/*
 * Declares a WCF contract with a single one-way operation and no callback, so a call returns
 * neither a result nor a fault.
 */
using System.ServiceModel;

namespace Agent.ServiceCore.Test
{
    [ServiceContract]
    public interface ITestConnectionService
    {
        [OperationContract(IsOneWay = true)]
        void InitialiseConnection();
    }
}
