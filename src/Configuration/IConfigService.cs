/*
 * Declares a WCF contract through which a client reads the agent's configuration: whether a
 * feature is enabled, the agent languages, several help and feedback URLs, and a proxy check. A
 * client can also push environment variables to the service. Every operation here is
 * request-reply.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Csis.Utilities.Licensing;
using Csis.Utilities.Localization;

namespace Agent.ServiceCore.Configuration
{
    [ServiceContract]
    public interface IConfigService
    {
        [OperationContract]
        bool IsFeatureEnabled(Features featureName);

        /// <summary>
        /// No IsOneWay is set, so even this void call waits for the service's reply and passes any
        /// service fault back to the caller.
        /// </summary>
        [OperationContract]
        void SetEnvVariables(Dictionary<string, string> envs);

        [OperationContract]
        Languages GetAgentLanguages();
        
        [OperationContract]
        string GetFeedBackUrl();
        
        [OperationContract]
        string GetSupportUrl();
        
        [OperationContract]
        string GetFaqUrl();
        
        [OperationContract]
        string GetManualUrl();
        
        [OperationContract]
        string GetReleaseNotesUrl();

        [OperationContract]
        string GetAlvelioUrl();

        [OperationContract]
        string GetAlvelioFeaturesUrl();

        [OperationContract]
        string TryProxy(string host, int port);
    }
}
