// Replacement for the maker's Csis.Utilities library, which can't be had: the agent's licensable
// parts.
using System.Runtime.Serialization;

namespace Csis.Utilities.Licensing
{
    [DataContract]
    public enum Features
    {
        [EnumMember]
        Scanner,

        [EnumMember]
        Patcher,

        [EnumMember]
        SystemMonitor,

        [EnumMember]
        RemovalTool,

        [EnumMember]
        Updater
    }
}
