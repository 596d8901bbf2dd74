/*
 * Declares a duplex WCF contract that downloads and runs a tool from a URL. It reports back
 * progress, download completion, the exit code when finished, or an error.
 */
using System.ServiceModel;

namespace Agent.ServiceCore.RemovalTools
{
    /// <summary>
    /// SessionMode.Required rejects bindings that cannot keep a session, so callbacks return to the
    /// same client that called DownloadAndRun.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof (IRemovalToolServiceCallback))]
    public interface IRemovalToolService
    {
        [OperationContract(IsOneWay = true)]
        void DownloadAndRun(string url);
    }

    public interface IRemovalToolServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnCompleted(int exitCode);

        [OperationContract(IsOneWay = true)]
        void OnProgressChanged(int progress);

        [OperationContract(IsOneWay = true)]
        void OnDownloadCompleted();

        [OperationContract(IsOneWay = true)]
        void OnError();
    }
}
