/*
 * Declares a duplex WCF contract for updates. A client connects, requests an update check and
 * starts an update, all with one-way calls. The service answers through one-way callbacks for
 * catalog and bloom filter updates, an available update, the update's start and download,
 * completion of the check, and errors. Every callback carries a notifyUser flag, just as
 * CheckForUpdate takes one.
 */
using System.ServiceModel;

namespace Agent.ServiceCore.Updating
{
    [ServiceContract(CallbackContract = typeof(IUpdaterServiceCallback))]
    public interface IUpdaterService
    {
        [OperationContract(IsOneWay = true)]
        void InitialiseConnection();

        [OperationContract(IsOneWay = true)]
        void CheckForUpdate(bool notifyUser);

        /// <summary>
        /// StartUpdate takes no notifyUser flag, unlike CheckForUpdate.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void StartUpdate();
    }

    /// <summary>
    /// All callbacks are one-way, so the service never waits for the client to process them.
    /// </summary>
    public interface IUpdaterServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnXMLCatalogUpdated(bool notifyUser);

        [OperationContract(IsOneWay = true)]
        void OnBloomFilterUpdated(bool notifyUser);

        [OperationContract(IsOneWay = true)]
        void OnUpdateAvailable(bool notifyUser);

        [OperationContract(IsOneWay = true)]
        void OnUpdateException(bool notifyUser);

        [OperationContract(IsOneWay = true)]
        void OnUpdateStarted(bool notifyUser);

        [OperationContract(IsOneWay = true)]
        void OnUpdateCheckCompleted(bool notifyUser);

        [OperationContract(IsOneWay = true)]
        void OnUpdateDownloaded(bool notifyUser);

        [OperationContract(IsOneWay = true)]
        void OnUpdateDownloadError(bool notifyUser);
    }
}
