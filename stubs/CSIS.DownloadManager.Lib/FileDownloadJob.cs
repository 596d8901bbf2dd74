// Replacement for the maker's download manager library, which can't be had: a download of one file
// over HTTP into a folder, reporting its progress.
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using Agent.Core.Helpers;

namespace CSIS.DownloadManager.Lib
{
    public delegate void FileDownloadJobHandler(FileDownloads.FileDownloadJob job);

    [DataContract]
    public enum DownloadStatus
    {
        [EnumMember]
        Waiting,

        [EnumMember]
        Downloading,

        [EnumMember]
        Completed,

        [EnumMember]
        Failed
    }
}

namespace CSIS.DownloadManager.Lib.FileDownloads
{
    /// <summary>
    /// A download; it travels to the clients with each of its events.
    /// </summary>
    [DataContract]
    public class FileDownloadJob
    {
        private volatile bool stopped;
        private HttpWebRequest request;

        public FileDownloadJob(string url, string context, string folder)
        {
            Url = url;
            Context = context;
            FilePath = Path.Combine(folder, Path.GetFileName(new Uri(url).LocalPath));
            Status = DownloadStatus.Waiting;
        }

        [DataMember]
        public string Url { get; private set; }

        [DataMember]
        public string Context { get; private set; }

        [DataMember]
        public string FilePath { get; private set; }

        /// <summary>
        /// Percent of the file received.
        /// </summary>
        [DataMember]
        public int Progress { get; private set; }

        [DataMember]
        public DownloadStatus Status { get; private set; }

        public event FileDownloadJobHandler OnProgressChanged;
        public event FileDownloadJobHandler OnCompleted;
        public event FileDownloadJobHandler OnError;

        /// <summary>
        /// Downloads in the background.
        /// </summary>
        public void Start()
        {
            Status = DownloadStatus.Downloading;
            new Thread(Download) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops a running download, which then ends with OnError.
        /// </summary>
        public void Stop()
        {
            stopped = true;
            var running = request;
            if (running != null)
            {
                running.Abort();
            }
        }

        private void Download()
        {
            try
            {
                request = (HttpWebRequest)WebRequest.Create(Url);
                request.Timeout = 30000;
                if (stopped)
                {
                    throw new OperationCanceledException("The download was stopped");
                }
                using (var response = request.GetResponse())
                using (var source = response.GetResponseStream())
                using (var target = File.Create(FilePath))
                {
                    var buffer = new byte[8192];
                    long received = 0;
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (stopped)
                        {
                            throw new OperationCanceledException("The download was stopped");
                        }
                        target.Write(buffer, 0, read);
                        received += read;
                        var progress = response.ContentLength > 0 ? (int)(100 * received / response.ContentLength) : 0;
                        if (progress != Progress)
                        {
                            Progress = progress;
                            OnProgressChanged.Raise(this);
                        }
                    }
                }
                Progress = 100;
                Status = DownloadStatus.Completed;
                OnCompleted.Raise(this);
            }
            catch (Exception)
            {
                Status = DownloadStatus.Failed;
                OnError.Raise(this);
            }
        }
    }
}
