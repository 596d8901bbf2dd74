using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace Agent.ServiceCore.KeepAlive {
    /// <summary>
    /// A static class containing valid AuthenticationType strings
    /// </summary>
    public static class AuthenticationType {
        /// <summary>
        /// Kerberos auth
        /// </summary>
        public static string KERBEROS { get { return "KERBEROS"; } }
        /// <summary>
        /// NTML auth
        /// </summary>
        public static string NTML { get { return "NTML"; } }
        /// <summary>
        /// Basic auth
        /// </summary>
        public static string BASIC { get { return "BASIC"; } }
        /// <summary>
        /// Digest auth
        /// </summary>
        public static string DIGEST { get { return "DIGEST"; } }
        /// <summary>
        /// Negotiate auth
        /// </summary>
        public static string NEGOTIATE { get { return "NEGOTIATE"; } }
        /// <summary>
        /// Anonymous auth
        /// </summary>
        public static string ANONYMOUS { get { return "ANONYMOUS"; } }
    }
    /// <summary>
    /// Storage for keeping track of the client sessions
    /// </summary>
    public static class ClientSessionStorage {
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// a dictionary - where the key is the session and the value is the auth type
        /// </summary>
        private static readonly Dictionary<string, string> clientSessions = new Dictionary<string, string>();

        /// <summary>
        /// Add a session
        /// </summary>
        /// <param name="session">The session to add</param>
        /// <returns>true if the session was added, false if not</returns>
        public static bool AddSession(string session) {
            // The static dictionary is not thread-safe, so every access locks on the dictionary
            // itself.
            lock (ClientSessionStorage.clientSessions) {
                try {
                    // Every new session is stored with the NTML type. A duplicate or null session
                    // throws, which is caught, so the call returns false and nothing is logged.
                    clientSessions.Add(session, AuthenticationType.NTML);
                    log.Debug("session " + session + " added to the client sessions");
                    log.Debug("There are " + clientSessions.Count);
                }
                catch (System.Exception) {

                    return false;
                }
                // True is returned only when the Add call succeeded.
                return true;
            }
        }

        /// <summary>
        /// Contains a specific session
        /// </summary>
        /// <param name="session">The session to look for</param>
        /// <returns>true if the session is stored, false if not</returns>
        public static bool Contains(string session) {
            lock (ClientSessionStorage.clientSessions) {
                // A null session throws ArgumentNullException from ContainsKey, and it is not
                // caught here.
                return clientSessions.ContainsKey(session);
            }
        }

        /// <summary>
        /// Removes a specific session
        /// </summary>
        /// <param name="session">The session to remove</param>
        public static void RemoveSession(string session) {
            lock (ClientSessionStorage.clientSessions) {
                // Removing an unknown session does nothing, but the debug lines are still written.
                if (clientSessions.ContainsKey(session)) {
                    clientSessions.Remove(session);
                }
                log.Debug("session removed from the client sessions: " + session);
                log.Debug("There are " + clientSessions.Count);
            }
        }
    }
}
