using System;
using System.Collections.Generic;
using System.IO;
using Csis.Utilities;

namespace Agent.Core.Configuration
{
    public static class Constants
    {
        /// <summary>
        /// The folders the agent works in.
        /// </summary>
        public static class Directories
        {
            private static readonly Dictionary<string, string> Environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Keeps the environment values of the interactive user, which the service itself
            /// does not have.
            /// </summary>
            public static void SetValues(Dictionary<string, string> envs)
            {
                lock (Environment)
                {
                    foreach (var env in envs)
                    {
                        Environment[env.Key] = env.Value;
                    }
                }
            }

            /// <summary>
            /// Where downloads are saved: the user's TEMP, else the system temp folder.
            /// </summary>
            public static string Downloads
            {
                get
                {
                    lock (Environment)
                    {
                        string temp;
                        return Environment.TryGetValue("TEMP", out temp) && !string.IsNullOrEmpty(temp) ? temp : Path.GetTempPath();
                    }
                }
            }

            /// <summary>
            /// The agent's data folder (the DataDirectory setting, relative to the service's
            /// folder), made when missing.
            /// </summary>
            public static string Data
            {
                get
                {
                    var path = Path.Combine(SystemFunctions.GetRunningAssemblyDiretory(), Config.Settings.Get("DataDirectory"));
                    Directory.CreateDirectory(path);
                    return path;
                }
            }
        }
    }
}
