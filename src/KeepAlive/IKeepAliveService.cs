/*
 * Declares a duplex WCF contract for keep-alive and proxy handling. The client asks for clearance,
 * reads a proxy diagnostic as a list of ProxyStatus values and submits proxy settings, each
 * waiting for a reply. The service can call the client back one-way through OnKilled.
 */
using System.ServiceModel;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Agent.ServiceCore.KeepAlive
{
    [ServiceContract(CallbackContract = typeof(IKeepAliveServiceCallback))]
    public interface IKeepAliveService
    {
        [OperationContract(IsOneWay = false)]
        bool GetClearance();

        [OperationContract(IsOneWay = false)]
        List<ProxyStatus> GetProxyDiagnostic();

        /// <summary>
        /// Unlike TryProxy in the configuration contract, the port arrives here as a string.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        bool SetProxy(string host, string port, string username, string password);
    }

    public interface IKeepAliveServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnKilled();
    }

    /// <summary>
    /// DataContract with EnumMember on each value lets the enum cross the WCF boundary; a value
    /// added without EnumMember would fail to serialize.
    /// </summary>
    [DataContract]
    public enum ProxyStatus
    {
        [EnumMember]
        NOPROXY,

        [EnumMember]
        DEFAULTCREDENTIALS,

        [EnumMember]
        CREDENTIALSREQUIRED,

        [EnumMember]
        CANBYPASS
    }
}
