/*
 * Starts a malware removal run for a WCF duplex client. DownloadAndRun creates a
 * MalwareRemovalProcess for the given URL, forwards its completion, download, error and progress
 * events to the caller's callback channel, and then starts it. Each call gets its own process
 * object, and the service keeps no reference to it.
 */
using System.ServiceModel;

using Agent.Core.Malwares;

using log4net;

using System.Reflection;


namespace Agent.ServiceCore.RemovalTools
{
    /// <summary>
    /// Each client session gets its own instance; Reentrant lets calls come back into the service
    /// while it is calling out to a callback.
    /// </summary>
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.PerSession,
        ConcurrencyMode = ConcurrencyMode.Reentrant
        )]
    public class RemovalToolService : IRemovalToolService
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static IRemovalToolServiceCallback GetRemovalToolServiceCallback()
        {
            return OperationContext.Current.GetCallbackChannel<IRemovalToolServiceCallback>();
        }
        
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DownloadAndRun(string url)
        {
            Logger.Debug(url);
            var removalProcess = new MalwareRemovalProcess(url);
            // All four events are wired before Start, so events raised once the process begins
            // reach the client.
            removalProcess.OnCompleted += GetRemovalToolServiceCallback().OnCompleted;
            removalProcess.OnDownloadCompleted += GetRemovalToolServiceCallback().OnDownloadCompleted;
            removalProcess.OnError += GetRemovalToolServiceCallback().OnError;
            removalProcess.OnProgressChanged += GetRemovalToolServiceCallback().OnProgressChanged;
            removalProcess.Start();
        }
    }
}
