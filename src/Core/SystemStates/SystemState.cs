using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Agent.Core.Helpers;

namespace Agent.Core.SystemStates
{
    /// <summary>
    /// An installed program that the catalog knows.
    /// </summary>
    [DataContract]
    public class Software
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string InstalledVersion { get; set; }

        [DataMember]
        public string LatestVersion { get; set; }
    }

    /// <summary>
    /// What the last scan found, kept up to date by patching.
    /// </summary>
    [DataContract]
    public class SystemState
    {
        public SystemState()
        {
            SecureSoftware = new List<Software>();
            InsecureSoftware = new List<Software>();
        }

        [DataMember]
        public List<Software> SecureSoftware { get; private set; }

        [DataMember]
        public List<Software> InsecureSoftware { get; private set; }

        /// <summary>
        /// When the last scan ran; null before the first.
        /// </summary>
        [DataMember]
        public DateTime? LastScan { get; private set; }

        public event Action<SystemState> OnSystemStateChanged;
        public event Action<SystemState> OnSoftwareStateChanged;

        public void RaiseSystemStateChanged()
        {
            OnSystemStateChanged.Raise(this);
        }

        /// <summary>
        /// Takes the result of a finished scan.
        /// </summary>
        public void SetScanResult(List<Software> secure, List<Software> insecure)
        {
            lock (this)
            {
                SecureSoftware = secure;
                InsecureSoftware = insecure;
                LastScan = DateTime.Now;
            }
            OnSoftwareStateChanged.Raise(this);
        }

        /// <summary>
        /// Marks a patched program secure at its new version.
        /// </summary>
        public void SetPatched(Guid id, string newVersion)
        {
            lock (this)
            {
                var software = InsecureSoftware.FirstOrDefault(s => s.Id == id);
                if (software == null)
                {
                    return;
                }
                InsecureSoftware.Remove(software);
                software.InstalledVersion = newVersion;
                SecureSoftware.Add(software);
            }
            OnSoftwareStateChanged.Raise(this);
        }
    }
}
