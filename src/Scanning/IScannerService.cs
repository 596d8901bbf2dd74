/*
 * Declares a duplex WCF contract for scanning. After InitialiseConnection, a client starts or
 * cancels a scan with one-way calls. The service reports start, progress, cancellation and
 * completion through the callback.
 */
using System.ServiceModel;

namespace Agent.ServiceCore.Scanning
{
    [ServiceContract(CallbackContract = typeof(IScannerServiceCallback))]
    public interface IScannerService
    {
        [OperationContract(IsOneWay = true)]
        void InitialiseConnection();

        /// <summary>
        /// Being one-way, this returns before the scan runs; its outcome arrives only through the
        /// callbacks.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void StartScan();

        [OperationContract(IsOneWay = true)]
        void CancelScan();
    }

    public interface IScannerServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnScanStarted();

        [OperationContract(IsOneWay = true)]
        void OnScanCancelled();

        [OperationContract(IsOneWay = true)]
        void OnScanProgressChanged(int progress);

        [OperationContract(IsOneWay = true)]
        void OnScanCompleted();
    }
}
