using System;
using System.ServiceModel;
using Agent.Core.Logging;

namespace Agent.ServiceCore.Logging
{
    /// <summary>
    /// One instance per client session. Each instance holds the worker obtained when it was
    /// created.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Reentrant)]    
    public class LoggingService : ILoggingService
    {
        #region "Constructors and Destructors"

        /// <summary>
        /// Fetched once here and kept for the life of the session instance.
        /// </summary>
        private LoggingService()
        {
            _logWorker = LogWorker.Instance();
        }

        #endregion

        #region Implementation of ILoggingService

        /// <summary>
        /// Returns the current staticlogworker
        /// </summary>
        private readonly LogWorker _logWorker;

        /// <summary>
        /// Initialises the communication between the service
        /// and client by clearing the logs.
        /// </summary>
        public void InitialiseConnection()
        {
            // Every client that connects calls this, so ClearLogs runs once per connecting
            // session.
            _logWorker.ClearLogs();
        }

        /// <summary>
        /// Returns the initial logs for the given category and event type,
        /// sorted by the given column and order.
        /// </summary>
        /// <param name="logCategory"></param>
        /// <param name="eventType"></param>
        /// <param name="sortcolumn"></param>
        /// <param name="sortorder"></param>
        public LogList GetInitialLogs(LogCategory logCategory, LogEventType eventType, string sortcolumn, string sortorder)
        {
            // Sort column and order are passed on as text without checks here.
            return _logWorker.GetInitialLogs(logCategory, eventType, sortcolumn, sortorder);
        }

        /// <summary>
        /// Writes the log to the file
        /// </summary>
        public void WriteToLog(string resourceKey, string actionParams, LogCategory logCategory,
                               LogEventType eventType)
        {
            _logWorker.WriteToLog(resourceKey, actionParams, logCategory, eventType);
        }

        /// <summary>
        /// Writes the log to the file
        /// </summary>
        public void WriteToLogWithDate(string resourceKey, string actionParams, LogCategory logCategory,
                               LogEventType eventType, DateTime logdate) 
        {
            // Same as WriteToLog, except the entry's date comes from the caller.
            _logWorker.WriteToLogWithDate(resourceKey, actionParams, logCategory, eventType,logdate);
        }

        #endregion

        #region ILoggingService Members

        /// <summary>
        /// Dates and maxEntries are passed through unchanged. Any range checks happen in the
        /// worker.
        /// </summary>
        public LogList GetLogs(LogCategory logCategory, LogEventType eventType, DateTime dateFrom, DateTime dateTo, string sortColumn, string sortOrder, int maxEntries)
        {
            return _logWorker.GetLogs(logCategory, eventType, dateFrom,dateTo, sortColumn, sortOrder,maxEntries);
        }

        #endregion
    }
}
