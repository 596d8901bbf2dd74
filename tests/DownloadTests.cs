/*
 * Drives downloads against a local HTTP server on port 8750. One test has the removal-tool service
 * download and run a tool, then report progress, completion and its exit code, and then fail on a
 * missing file. The other adds downloader jobs before and after a client connects, checks that the
 * client hears of each, and expects the files in the TEMP folder set through the config service.
 */
using System.Collections.Generic;
using System.IO;
using Agent.Core.Downloading;
using Agent.ServiceCore.Configuration;
using Agent.ServiceCore.Downloading;
using Agent.ServiceCore.RemovalTools;
using CSIS.DownloadManager.Lib.FileDownloads;
using Xunit;

namespace Agent.Service.Tests
{
    [Collection("hosts")]
    public class DownloadTests
    {
        /// <summary>
        /// One client serves both callback contracts. The job-taking methods record downloader
        /// events and the others record the removal tool's, each as one line the tests wait for.
        /// </summary>
        public class Client : Recorder, IDownloaderServiceCallback, IRemovalToolServiceCallback
        {
            public void OnDownloadProgressChanged(FileDownloadJob sender)
            {
                Add("Progress " + sender.Url + " " + sender.Progress);
            }

            public void OnDownloadCompleted(FileDownloadJob job)
            {
                Add("Completed " + job.Url + " " + job.FilePath);
            }

            public void OnDownloadError(FileDownloadJob sender)
            {
                Add("Error " + sender.Url);
            }

            public void OnCompleted(int exitCode)
            {
                Add("OnCompleted " + exitCode);
            }

            public void OnProgressChanged(int progress)
            {
                Add("OnProgressChanged " + progress);
            }

            public void OnDownloadCompleted()
            {
                Add("OnDownloadCompleted");
            }

            public void OnError()
            {
                Add("OnError");
            }
        }

        private const string Server = "http://127.0.0.1:8750/";

        [Fact]
        public void RemovalToolIsDownloadedAndRunWithItsExitCode()
        {
            var client = new Client();
            Hosts.Connect<IRemovalToolService>(client).DownloadAndRun(Server + "removal-tool.exe");
            client.WaitFor("OnProgressChanged 100");
            client.WaitFor("OnDownloadCompleted");
            Assert.Equal("OnCompleted 3", client.WaitFor("OnCompleted"));

            Hosts.Connect<IRemovalToolService>(client).DownloadAndRun(Server + "missing.exe");
            client.WaitFor("OnError");
        }

        [Fact]
        public void ClientHearsOfJobsAddedBeforeAndAfterItConnectedIntoTheUsersTemp()
        {
            var temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "agent-user-temp")).FullName;
            // The test expects downloads in this TEMP folder, for example agent-version.txt at
            // temp\agent-version.txt, as the Completed line below checks.
            Hosts.Connect<IConfigService>(null).SetEnvVariables(new Dictionary<string, string> { { "TEMP", temp } });
            var before = DownloadManagerService.AddJob(Server + "agent-version.txt", "DownloadTests");
            var client = new Client();
            var service = Hosts.Connect<IDownloaderService>(client);
            service.InitialiseConnection();
            // The job added before the client connected already counts, though it has not been
            // started.
            Assert.Equal(1, service.GetDownloadCountByContext("DownloadTests"));

            var after = DownloadManagerService.AddJob(Server + "installer.exe", "DownloadTests");
            var failing = DownloadManagerService.AddJob(Server + "missing.txt", "DownloadTests");
            // Each job starts only after the previous job's event has arrived, so the events come
            // in a known order.
            before.Start();
            client.WaitFor("Completed " + Server + "agent-version.txt " + Path.Combine(temp, "agent-version.txt"));
            after.Start();
            client.WaitFor("Progress " + Server + "installer.exe 100");
            // Only the start of the line is given here; the file's presence is checked below.
            client.WaitFor("Completed " + Server + "installer.exe");
            failing.Start();
            client.WaitFor("Error " + Server + "missing.txt");
            Assert.True(File.Exists(Path.Combine(temp, "installer.exe")));
            // The failed job still counts, which gives three for the context.
            Assert.Equal(3, service.GetDownloadCountByContext("DownloadTests"));
        }
    }
}
