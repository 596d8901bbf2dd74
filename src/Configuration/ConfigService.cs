using System.Collections.Generic;
using System.Reflection;
using Agent.Core.Configuration;
using Agent.Core.Licensing;
using log4net;
using Csis.Utilities;
using Csis.Utilities.Licensing;
using Csis.Utilities.Localization;

namespace Agent.ServiceCore.Configuration {

    /// <summary>
    /// Config service used when the UI app wants information from the Quamenia.Agent.Service
    /// </summary>
    public class ConfigService : IConfigService {

        /// <summary>
        /// A logger
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The Quamenia explorer user
        /// </summary>
        private readonly string csisUser;

        /// <summary>
        /// Constructor - gets the explorer user
        /// </summary>
        public ConfigService() {
            // The explorer user is read once per instance and is not refreshed later.
            csisUser = SystemFunctions.GetExplorerUser();
        }

        /// <summary>
        /// Checks to see if the given feature is enabled/available
        /// </summary>
        /// <param name="f">The feature in question</param>
        /// <returns>true if the feature exists, false if not</returns>
        public bool IsFeatureEnabled(Features f) {
            // The license is fetched from LicenseWorker on every call, so availability follows the
            // current license without being cached here.
            return LicenseWorker.Instance.GetLicense().IsFeatureAvailable(f);
        }

        /// <summary>
        /// Sets the environment variables in the ConfigWorker-constants list
        /// </summary>
        /// <param name="envs">A dictionary containing all the environment variables</param>
        public void SetEnvVariables(Dictionary<string, string> envs) {
            // The values are stored in Constants.Directories, not in this instance, so they stay
            // after this service instance is gone.
            Constants.Directories.SetValues(envs);
        }

        /// <summary>
        /// Gets the languages available for the Quamenia.Agent.Ui app
        /// </summary>
        /// <returns>A Languages object containing the available languages</returns>
        public Languages GetAgentLanguages() {
            // The language list is built by Language.GetAllLanguages and is returned unchanged.
            return Language.GetAllLanguages();
        }

        /// <summary>
        /// Gets the feedback url
        /// </summary>
        /// <returns>The feedback url</returns>
        public string GetFeedBackUrl() {
            // The URL getters hold no values of their own. Each one asks the ConfigWorker
            // singleton on every call.
            return ConfigWorker.Instance.GetFeedBackUrl();
        }

        /// <summary>
        /// Gets the url to the feature page regarding alvelio
        /// </summary>
        /// <returns>The features url</returns>
        public string GetAlvelioFeaturesUrl()
        {
            return ConfigWorker.Instance.GetAlvelioFeaturesUrl();
        }

        /// <summary>
        /// Tries a certain proxy
        /// </summary>
        /// <param name="host">The host of the proxy</param>
        /// <param name="port">The port</param>
        /// <returns>The status code as a string</returns>
        public string TryProxy(string host, int port) {
            // Host and port are passed on unchecked. The probe and the string it returns both come
            // from ConfigWorker.
            return ConfigWorker.Instance.TryProxy(host, port);
        }

        /// <summary>
        /// Gets the support url 'support'
        /// </summary>
        /// <returns>The support url</returns>
        public string GetSupportUrl() {
            return ConfigWorker.Instance.GetSupportUrl();
        }

        /// <summary>
        /// Gets the FAQ url 'support'
        /// </summary>
        /// <returns>the FAQ url</returns>
        public string GetFaqUrl() {
            return ConfigWorker.Instance.GetFaqUrl();
        }

        /// <summary>
        /// Gets the manual url
        /// </summary>
        /// <returns>The manual url</returns>
        public string GetManualUrl() {
            return ConfigWorker.Instance.GetManualUrl();
        }

        /// <summary>
        /// Gets the release notes url
        /// </summary>
        /// <returns>The release notes url</returns>
        public string GetReleaseNotesUrl()
        {
            return ConfigWorker.Instance.GetReleaseNotesUrl();
        }

        /// <summary>
        /// Gets the alvelio url
        /// </summary>
        public string GetAlvelioUrl()
        {
            return ConfigWorker.Instance.GetAlvelioUrl();
        }
    }
}
