using System;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using log4net;
using log4net.Config;

namespace Agent.ServiceCore
{
    /// <summary>
    /// The start: hosts each service on the endpoint that App.config gives it.
    /// </summary>
    public static class Program
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly Type[] ServiceTypes =
        {
            typeof(BlackBoardService.BlackBoardService),
            typeof(Configuration.ConfigService),
            typeof(Downloading.DownloaderService),
            typeof(KeepAlive.KeepAliveService),
            typeof(Logging.LoggingService),
            typeof(Monitoring.SysMonService),
            typeof(Patching.PatcherService),
            typeof(RemovalTools.RemovalToolService),
            typeof(Scanning.ScannerService),
            typeof(Test.TestConnectionService),
            typeof(Updating.UpdaterService)
        };

        /// <summary>
        /// Opens a host for every service and logs its endpoints.
        /// </summary>
        public static List<ServiceHost> OpenHosts()
        {
            // Each host's listener and sessions hold pool threads, and the pool grows slowly: start it large enough.
            ThreadPool.SetMinThreads(ServiceTypes.Length * 4, ServiceTypes.Length * 4);
            var hosts = new List<ServiceHost>();
            foreach (var type in ServiceTypes)
            {
                var host = new ServiceHost(type);
                if (Type.GetType("Mono.Runtime") != null)
                {
                    host.Description.Behaviors.Add(new SessionCallbackChannel());
                }
                host.Open();
                foreach (var endpoint in host.Description.Endpoints)
                {
                    Log.Info(type.Name + " listens on " + endpoint.Address);
                }
                hosts.Add(host);
            }
            return hosts;
        }

        /// <summary>
        /// Closes the hosts; a host that fails to close is aborted.
        /// </summary>
        public static void CloseHosts(IEnumerable<ServiceHost> hosts)
        {
            foreach (var host in hosts)
            {
                try
                {
                    host.Close();
                }
                catch (Exception ex)
                {
                    Log.Error("Closing " + host.Description.Name + " failed", ex);
                    host.Abort();
                }
            }
            Log.Info("All hosts closed");
        }

        public static void Main()
        {
            XmlConfigurator.Configure();
            var hosts = OpenHosts();
            Console.WriteLine("Press Enter to stop the service.");
            Console.ReadLine();
            CloseHosts(hosts);
        }
    }
}
