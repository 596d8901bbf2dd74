using System.Configuration;

namespace Agent
{
    /// <summary>
    /// The agent's settings, read from the appSettings of the program's configuration file.
    /// </summary>
    public static class Config
    {
        public static class Settings
        {
            /// <summary>
            /// The value of a setting; a missing one is a configuration error.
            /// </summary>
            public static string Get(string name)
            {
                var value = ConfigurationManager.AppSettings[name];
                if (value == null)
                {
                    throw new ConfigurationErrorsException("The setting " + name + " is missing");
                }
                return value;
            }

            public static class Proxies
            {
                /// <summary>
                /// A web resource known to be accessible, requested to test a proxy.
                /// </summary>
                public static string CSISAgentUrl
                {
                    get { return Get("CSISAgentUrl"); }
                }
            }
        }
    }
}
