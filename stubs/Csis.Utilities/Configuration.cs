// Replacement for the maker's Csis.Utilities library, which can't be had: the list type the
// blackboard carries.
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Csis.Utilities.Configuration
{
    /// <summary>
    /// A serializable list of exceptions (entries left out of the agent's work).
    /// </summary>
    [CollectionDataContract]
    public class ExceptionList : List<string>
    {
    }
}
