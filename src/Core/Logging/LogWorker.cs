using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Agent.Core.Configuration;

namespace Agent.Core.Logging
{
    [DataContract]
    public enum LogCategory
    {
        [EnumMember]
        All,

        [EnumMember]
        Scanner,

        [EnumMember]
        Patcher,

        [EnumMember]
        Updater,

        [EnumMember]
        RemovalTool,

        [EnumMember]
        System
    }

    [DataContract]
    public enum LogEventType
    {
        [EnumMember]
        All,

        [EnumMember]
        Information,

        [EnumMember]
        Warning,

        [EnumMember]
        Error
    }

    /// <summary>
    /// One entry of the agent's log: a resource key the UI turns into text, with its parameters.
    /// </summary>
    [DataContract]
    public class LogEntry
    {
        [DataMember]
        public string ResourceKey { get; set; }

        [DataMember]
        public string ActionParams { get; set; }

        [DataMember]
        public LogCategory Category { get; set; }

        [DataMember]
        public LogEventType EventType { get; set; }

        [DataMember]
        public DateTime Date { get; set; }
    }

    [CollectionDataContract]
    public class LogList : List<LogEntry>
    {
        public LogList()
        {
        }

        public LogList(IEnumerable<LogEntry> entries) : base(entries)
        {
        }
    }

    /// <summary>
    /// Keeps the agent's log in a file in its data folder.
    /// </summary>
    public class LogWorker
    {
        /// <summary>
        /// Worker is also the lock that keeps each load, change and save of the file whole within
        /// this process.
        /// </summary>
        private static readonly LogWorker Worker = new LogWorker();

        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(LogList));

        private LogWorker()
        {
        }

        public static LogWorker Instance()
        {
            return Worker;
        }

        private static string LogFile
        {
            get { return Path.Combine(Constants.Directories.Data, "log.xml"); }
        }

        public void ClearLogs()
        {
            // Clearing writes an empty list rather than deleting the file.
            lock (Worker)
            {
                Save(new LogList());
            }
        }

        public void WriteToLog(string resourceKey, string actionParams, LogCategory logCategory, LogEventType eventType)
        {
            WriteToLogWithDate(resourceKey, actionParams, logCategory, eventType, DateTime.Now);
        }

        public void WriteToLogWithDate(string resourceKey, string actionParams, LogCategory logCategory, LogEventType eventType, DateTime logdate)
        {
            // The whole file is loaded, extended and rewritten under one lock, so two writers
            // cannot drop each other's entry. Each write costs as much as the whole log.
            lock (Worker)
            {
                var entries = Load();
                entries.Add(new LogEntry { ResourceKey = resourceKey, ActionParams = actionParams, Category = logCategory, EventType = eventType, Date = logdate });
                Save(entries);
            }
        }

        /// <summary>
        /// The entries of the category and event type (All for any) dated within the range, sorted
        /// by the column ("Date", "Category", "EventType" or "ResourceKey"; ascending unless the
        /// order is "DESC"), at most maxEntries of them.
        /// </summary>
        public LogList GetLogs(LogCategory logCategory, LogEventType eventType, DateTime dateFrom, DateTime dateTo, string sortColumn, string sortOrder, int maxEntries)
        {
            // Both ends of the range are included. Filtering follows the sort, so Take keeps the
            // first maxEntries in sorted order; zero or a negative count gives an empty list.
            var entries = Select(logCategory, eventType, sortColumn, sortOrder).Where(e => e.Date >= dateFrom && e.Date <= dateTo);
            return new LogList(entries.Take(maxEntries));
        }

        public LogList GetInitialLogs(LogCategory logCategory, LogEventType eventType, string sortColumn, string sortOrder)
        {
            return new LogList(Select(logCategory, eventType, sortColumn, sortOrder));
        }

        private IEnumerable<LogEntry> Select(LogCategory logCategory, LogEventType eventType, string sortColumn, string sortOrder)
        {
            LogList entries;
            // Only the file read is locked; filtering and sorting work on this call's own copy.
            lock (Worker)
            {
                entries = Load();
            }
            var selected = entries.Where(e => (logCategory == LogCategory.All || e.Category == logCategory) && (eventType == LogEventType.All || e.EventType == eventType));
            Func<LogEntry, object> key;
            switch (sortColumn)
            {
                case "Category":
                    key = e => e.Category;
                    break;
                case "EventType":
                    key = e => e.EventType;
                    break;
                case "ResourceKey":
                    key = e => e.ResourceKey;
                    break;
                // An unknown or null column sorts by Date.
                default:
                    key = e => e.Date;
                    break;
            }
            // "desc" in any case sorts descending; anything else, null included, ascending.
            // OrderBy is stable, so equal keys keep the order they were written in.
            return string.Equals(sortOrder, "DESC", StringComparison.OrdinalIgnoreCase) ? selected.OrderByDescending(key) : selected.OrderBy(key);
        }

        private static LogList Load()
        {
            // No file yet reads as an empty log; the first write creates it.
            if (!File.Exists(LogFile))
            {
                return new LogList();
            }
            using (var stream = File.OpenRead(LogFile))
            {
                // A file that is not a LogList throws from here to the caller.
                return (LogList)Serializer.ReadObject(stream);
            }
        }

        private static void Save(LogList entries)
        {
            // File.Create replaces the old content.
            using (var stream = File.Create(LogFile))
            {
                Serializer.WriteObject(stream, entries);
            }
        }
    }
}
