using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.Threading;
using Csis.Utilities;

namespace Agent.ServiceCore.KeepAlive
{    
    /// <summary>
    /// One instance per client session, so each session has its own _connectedClients, _runPath and
    /// proxy diagnostic.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Reentrant)]    
    public class KeepAliveService : IKeepAliveService
    {
        #region "Constructors/Destructors"

        /// <summary>
        /// This runs inside the first call of a session, where OperationContext.Current is
        /// available.
        /// </summary>
        private KeepAliveService()
        {
            _connectedClients = new List<IKeepAliveServiceCallback>();
            _isAlive = true;
            _proxyDiagnosticList = new List<ProxyStatus>();

            //attach delegates to Operation Context
            OperationContext.Current.Host.Closing += Host_Closing;
            OperationContext.Current.Host.Faulted += Host_Faulted;
        }

        #endregion

        #region "Members"

        private readonly List<IKeepAliveServiceCallback> _connectedClients;

        /// <summary>
        /// This is set only after GetClearance succeeds. While it is empty, LaunchExternals starts
        /// nothing.
        /// </summary>
        private string _runPath;

        /// <summary>
        /// It is cleared when the host closes or faults. After that, RestartAgent never launches
        /// the console.
        /// </summary>
        private bool _isAlive;

        /// <summary>
        /// GetProxyDiagnostic fills this once and the result is reused. SetProxy does nothing until
        /// it has been filled.
        /// </summary>
        private readonly List<ProxyStatus> _proxyDiagnosticList;
        #endregion

        #region "Private Methods"

        #region "Properties Getters"

        private static IKeepAliveServiceCallback CurrentConnectedClient
        {
            get { return OperationContext.Current.GetCallbackChannel<IKeepAliveServiceCallback>(); }
        }

        private static string CurrentUserName
        {
            get { return UserSession.LoggedOnName; }
        }

        #endregion
        
        #endregion

        #region Implementation of IKeepAliveService

        /// <summary>
        /// Signals the start of client and registers a session for the logged on user.
        /// </summary>
        /// <returns> bool: returns true or false </returns>
        public bool GetClearance()
        {
            // Stays false if the parent folder is missing or the user already holds a session.
            bool result = false;

            var parentDir = Directory.GetParent(SystemFunctions.GetRunningAssemblyDiretory());

            if (parentDir != null && Directory.Exists(parentDir.FullName))
            {
                // Only one session per user name is allowed. A second client for the same user
                // gets false and no restart handlers. The session is released in
                // FinishServiceAndRestartAgent.
                if (!ClientSessionStorage.Contains(CurrentUserName))
                {
                    result = ClientSessionStorage.AddSession(CurrentUserName);

                    if (result)
                    {
                        //add the client to _connectedClients
                        //whose data can be used to call back
                        lock (_connectedClients)
                        {
                            _connectedClients.Add(CurrentConnectedClient);
                        }

                        // The console is expected beside the service's parent folder. For example,
                        // parent "D:\Agent" gives "D:\Agent\Agent.Console.exe".
                        _runPath = parentDir.FullName + @"\Agent.Console.exe";

                        // listen for it hanging up and restart the ui client, if its not already being restarted
                        var channel = CurrentConnectedClient as ICommunicationObject;

                        if (channel != null)
                        {
                            channel.Closed += ServiceChannel_Closed;
                            channel.Faulted += ServiceChannel_Faulted;
                        }

                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gets a diagnostic of the systems proxy settings.
        /// </summary>
        public List<ProxyStatus> GetProxyDiagnostic() 
        {
            // The probes run only on the first call. Later calls return the cached list even if
            // the network changes. Each probe can wait up to the 10 s request timeout.
            if (_proxyDiagnosticList.Count == 0)
            {
                if (ProxyManager.ProxyDetected)
                {
                    if (ProxyManager.CanUseDefaultCredentials())
                    {
                        _proxyDiagnosticList.Add(ProxyStatus.DEFAULTCREDENTIALS);
                    }
                    else
                    {
                        _proxyDiagnosticList.Add(ProxyStatus.CREDENTIALSREQUIRED);
                    }

                    if (ProxyManager.CanBypassProxy())
                    {
                        _proxyDiagnosticList.Add(ProxyStatus.CANBYPASS);
                    }
                }
                else
                {
                    _proxyDiagnosticList.Add(ProxyStatus.NOPROXY);
                }

            }

            return _proxyDiagnosticList;
        }

        public bool SetProxy(string host, string port, string username, string password)
        {
            var result = false;

            if (_proxyDiagnosticList.Count > 0)
            {
                // An empty host means bypass, but only when the diagnostic found direct access
                // works. Otherwise an empty host still falls through to adding proxy settings.
                if(string.IsNullOrEmpty(host) && _proxyDiagnosticList.Contains(ProxyStatus.CANBYPASS))
                {
                    ProxyManager.BypassProxy();
                }
                else
                {
                    // A null port gives 0. Text that is not a valid int sets nothing and gives false.
                    int portNumber;
                    if (!int.TryParse(port ?? "0", out portNumber))
                    {
                        return false;
                    }

                    ProxyManager.AddNewProxySettings(new ProxySettings(host, portNumber, AuthenticationType.BASIC,
                                                                       new NetworkCredential(username, password)));
                }

                // The result is false only for a 407 response. Any other failure of the test
                // request still counts as success.
                result = ProxyManager.CheckCredentials();
            }

            return result;
        }

        #endregion

        #region "Event Handlers"

        /// <summary>
        /// Event fires when any communications channel is closed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ServiceChannel_Closed(object sender, EventArgs e)
        {
            // A clean close releases the session and relaunches the console. A fault only releases
            // the session.
            FinishServiceAndRestartAgent(sender);
            RestartAgent();
        }

        /// <summary>
        /// Event fires when any communications channel is faulted.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ServiceChannel_Faulted(object sender, EventArgs e)
        {
            FinishServiceAndRestartAgent(sender);
        }

        /// <summary>
        /// Common code that should be run on termination of any
        /// communication channel.
        /// </summary>
        /// <param name="sender"></param>
        private void FinishServiceAndRestartAgent(object sender)
        {
            // Uses the currently logged-on name, not an identity taken from the closing channel.
            ClientSessionStorage.RemoveSession(CurrentUserName);

            var clientCallback = (IKeepAliveServiceCallback)sender;

            lock (_connectedClients)
            {
                if (_connectedClients.Contains(clientCallback))
                {
                    _connectedClients.Remove(clientCallback);
                }
            }
        }

        /// <summary>
        /// This method call a new instance of a client on a separate thread.
        /// </summary>
        public void RestartAgent()
        {
            // start the ui client back up, if it hasn't been logged off
            if (CurrentUserName != string.Empty && _isAlive)
            {
                // A separate thread lets the channel event handler return without waiting for the
                // process launch.
                new Thread(LaunchExternals).Start();
            }
        }

        private void LaunchExternals()
        {
            if(!string.IsNullOrEmpty(_runPath))
            {
                UserProcess.Launch(_runPath);
            }
        }

        /// <summary>
        /// Signals the closure of all communication to UI.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Host_Closing(object sender, EventArgs e)
        {
            // This is cleared before notifying clients, so a Closed event raised during shutdown
            // does not relaunch the console.
            _isAlive = false;
            
            lock (_connectedClients)
            {
                      
                foreach (IKeepAliveServiceCallback client in _connectedClients)
                {
                    client.OnKilled();
                }

            }

        }

        /// <summary>
        /// Signals the unexpected closure of all communication to UI. 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Host_Faulted(object sender, EventArgs e)
        {
            _isAlive = false;
        }
        #endregion
    }
}
