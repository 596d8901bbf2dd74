// Replacement for the maker's Csis.Utilities library, which can't be had: the members the service
// calls, working on the machine the service runs on.
using System;
using System.Diagnostics;
using System.IO;

namespace Csis.Utilities
{
    public static class SystemFunctions
    {
        /// <summary>
        /// The user of the interactive desktop. A service started by hand runs as that user.
        /// </summary>
        public static string GetExplorerUser()
        {
            return Environment.UserName;
        }

        /// <summary>
        /// The folder that holds the running service's assembly. (The name's spelling is the
        /// callers'.)
        /// </summary>
        public static string GetRunningAssemblyDiretory()
        {
            return Path.GetDirectoryName(typeof(SystemFunctions).Assembly.Location);
        }
    }

    public static class UserSession
    {
        /// <summary>
        /// The name of the logged-on user, or an empty string when nobody is logged on.
        /// </summary>
        public static string LoggedOnName
        {
            get { return Environment.UserName ?? string.Empty; }
        }
    }

    public static class UserProcess
    {
        /// <summary>
        /// Starts a program in the logged-on user's session.
        /// </summary>
        public static void Launch(string path)
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = false });
        }
    }
}
