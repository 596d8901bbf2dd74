// Replacement for the maker's Csis.Utilities library, which can't be had: the UI's languages, read
// from the AgentLanguages setting ("code=name;code=name").
using System.Collections.Generic;
using System.Configuration;
using System.Runtime.Serialization;

namespace Csis.Utilities.Localization
{
    [DataContract]
    public class Language
    {
        [DataMember]
        public string Code { get; set; }

        [DataMember]
        public string Name { get; set; }

        public static Languages GetAllLanguages()
        {
            var languages = new Languages();
            foreach (var entry in (ConfigurationManager.AppSettings["AgentLanguages"] ?? string.Empty).Split(';'))
            {
                var parts = entry.Split('=');
                if (parts.Length == 2)
                {
                    languages.Add(new Language { Code = parts[0].Trim(), Name = parts[1].Trim() });
                }
            }
            return languages;
        }
    }

    [CollectionDataContract]
    public class Languages : List<Language>
    {
    }
}
