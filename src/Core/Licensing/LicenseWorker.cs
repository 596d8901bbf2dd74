using System.Collections.Generic;
using Csis.Utilities.Licensing;

namespace Agent.Core.Licensing
{
    /// <summary>
    /// A licence: the features it makes available.
    /// </summary>
    public class License
    {
        private readonly HashSet<Features> features;

        public License(IEnumerable<Features> features)
        {
            this.features = new HashSet<Features>(features);
        }

        public bool IsFeatureAvailable(Features feature)
        {
            return features.Contains(feature);
        }
    }

    /// <summary>
    /// Holds the agent's licence. Licences are issued by the maker's licence server, which is not
    /// part of this service; with none installed, no feature is available.
    /// </summary>
    public class LicenseWorker
    {
        public static readonly LicenseWorker Instance = new LicenseWorker();

        private readonly License license = new License(new Features[0]);

        private LicenseWorker()
        {
        }

        public License GetLicense()
        {
            return license;
        }
    }
}
