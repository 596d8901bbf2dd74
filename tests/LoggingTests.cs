/*
 * Writes scanner and patcher log entries through a plain channel and checks how GetLogs and
 * GetInitialLogs filter, sort and limit them. It also checks that the entries reach log.xml in the
 * data directory, and that InitialiseConnection resets what GetInitialLogs returns.
 */
using System;
using System.IO;
using System.Linq;
using Agent.Core.Logging;
using Agent.ServiceCore.Logging;
using Xunit;

namespace Agent.Service.Tests
{
    [Collection("hosts")]
    public class LoggingTests
    {
        [Fact]
        public void EntriesAreKeptFilteredSortedAndLimited()
        {
            // A null callback gives a one-way channel, since the test needs no callbacks.
            var service = Hosts.Connect<ILoggingService>(null);
            service.InitialiseConnection();
            // Entries are dated at this day and at +1, +2 and +9 days. Entry 5 is written with the
            // current time.
            var day = new DateTime(2026, 3, 1);
            service.WriteToLogWithDate("ScanDone", "1", LogCategory.Scanner, LogEventType.Information, day);
            service.WriteToLogWithDate("ScanFailed", "2", LogCategory.Scanner, LogEventType.Error, day.AddDays(1));
            service.WriteToLogWithDate("ScanDone", "3", LogCategory.Scanner, LogEventType.Information, day.AddDays(2));
            service.WriteToLogWithDate("ScanDone", "4", LogCategory.Scanner, LogEventType.Information, day.AddDays(9));
            service.WriteToLog("PatchDone", "5", LogCategory.Patcher, LogEventType.Information);

            Func<LogList, string> parameters = list => string.Join(",", list.Select(e => e.ActionParams));
            // Scanner entries of type Information in the range day to day+5: entry 4 (day+9) falls
            // outside the range and entry 2 is an Error, which leaves 3 and 1, newest first.
            Assert.Equal("3,1", parameters(service.GetLogs(LogCategory.Scanner, LogEventType.Information, day, day.AddDays(5), "Date", "DESC", 10)));
            // The limit of 1 keeps only the oldest entry in ascending order.
            Assert.Equal("1", parameters(service.GetLogs(LogCategory.All, LogEventType.All, day, day.AddDays(5), "Date", "ASC", 1)));
            Assert.Equal("5,4,3,2,1", parameters(service.GetInitialLogs(LogCategory.All, LogEventType.All, "Date", "DESC")));
            // Sorting by event type puts the Information entries 1, 3 and 4 before the Error entry
            // 2, and the Information entries keep their written order.
            Assert.Equal("1,3,4,2", parameters(service.GetInitialLogs(LogCategory.Scanner, LogEventType.All, "EventType", "ASC")));
            Assert.Contains("PatchDone", File.ReadAllText(Path.Combine(Agent.Core.Configuration.Constants.Directories.Data, "log.xml")));

            // A second InitialiseConnection leaves the initial log list empty.
            service.InitialiseConnection();
            Assert.Empty(service.GetInitialLogs(LogCategory.All, LogEventType.All, "Date", "ASC"));
        }
    }
}
