/*
 * Declares a WCF contract for the agent log, with no callback. The write operations are one-way,
 * so callers neither wait nor see faults. GetLogs and GetInitialLogs wait for a reply holding a
 * LogList. WriteToLogWithDate takes an explicit date for the entry.
 */
using System;
using System.ServiceModel;
using Agent.Core.Logging;

namespace Agent.ServiceCore.Logging
{
    [ServiceContract]
    public interface ILoggingService
    {
        /// <summary>
        /// With no callback contract, this one-way call returns nothing to the client.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void InitialiseConnection();

        [OperationContract(IsOneWay = true)]
        void WriteToLog(string resourceKey, string actionParams, LogCategory logCategory, LogEventType eventType);

        [OperationContract(IsOneWay = true)]
        void WriteToLogWithDate(string resourceKey, string actionParams, LogCategory logCategory, LogEventType eventType, DateTime logdate);

        [OperationContract(IsOneWay = false)]
        LogList GetLogs(LogCategory logCategory, LogEventType eventType, DateTime dateFrom, DateTime dateTo, string sortColumn, string sortOrder, int maxEntries);

        [OperationContract(IsOneWay = false)]
        LogList GetInitialLogs(LogCategory logCategory, LogEventType eventType, String sortcolumn, String sortorder);
    }
}
