/*
 * Declares a duplex WCF contract for patching. After the client calls InitialiseConnection
 * one-way, the service pushes the patching life cycle back through callbacks keyed by the
 * software's Guid: start, completion with the new version and restart flag, error, halt, pause and
 * conflict. It also sends a summary once the patch list is populated.
 */
using System;
using System.ServiceModel;
using System.Collections.Generic;

namespace Agent.ServiceCore.Patching
{
    [ServiceContract(CallbackContract = typeof(IPatcherServiceCallback))]
    public interface IPatcherService
    {
        [OperationContract(IsOneWay = true)]
        void InitialiseConnection();
    }

    public interface IPatcherServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnPatchingStarted(Guid softwareID);

        [OperationContract(IsOneWay = true)]
        void OnPatchingCompleted(Guid softwareID, string newVersion, bool restartRequired);

        [OperationContract(IsOneWay = true)]
        void OnPatchingError(Guid softwareID);

        [OperationContract(IsOneWay = true)]
        void OnPatchingHalted(Guid softwareID);

        /// <summary>
        /// The summary maps string keys to integer counts.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnPatchListPopulated(Dictionary<string, int> countSummary);

        /// <summary>
        /// Pause and conflict both carry the names of the conflicting applications, so the client
        /// can list them.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnPatchingPaused(Guid softwareID, List<string> conflictingAppNames);

        [OperationContract(IsOneWay = true)]
        void OnPatchingConflicted(Guid softwareID, List<string> conflictingAppNames);
    }
}
