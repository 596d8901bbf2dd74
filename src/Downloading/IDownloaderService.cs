/*
 * Defines a duplex WCF contract for downloads. A client calls InitialiseConnection one-way, and
 * the service later reports each FileDownloadJob back through the callback interface for progress,
 * completion and errors. GetDownloadCountByContext instead waits for a reply.
 */
using CSIS.DownloadManager.Lib.FileDownloads;
using System.ServiceModel;

namespace Agent.ServiceCore.Downloading
{
    [ServiceContract(CallbackContract = typeof(IDownloaderServiceCallback))]
    public interface IDownloaderService
    {
        [OperationContract(IsOneWay = true)]
        void InitialiseConnection();

        [OperationContract]
        int GetDownloadCountByContext(string context);
    }

    /// <summary>
    /// The client implements this interface, and each call is one-way, so the service does not wait
    /// for the client to handle it.
    /// </summary>
    public interface IDownloaderServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnDownloadProgressChanged(FileDownloadJob sender);

        [OperationContract(IsOneWay = true)]
        void OnDownloadCompleted(FileDownloadJob job);

        [OperationContract(IsOneWay = true)]
        void OnDownloadError(FileDownloadJob sender);
    }
}
