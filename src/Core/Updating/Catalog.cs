using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Agent.Core.Configuration;

namespace Agent.Core.Updating
{
    /// <summary>
    /// A program of the catalog: its latest version, its installer and the processes that must not
    /// run while it is patched.
    /// </summary>
    public class CatalogEntry
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Installer { get; set; }
        public string Arguments { get; set; }
        public List<string> Processes { get; set; }
    }

    public static class Catalog
    {
        /// <summary>
        /// The catalog the updater stored last; empty before the first update.
        /// </summary>
        public static List<CatalogEntry> Load()
        {
            var path = Path.Combine(Constants.Directories.Data, UpdateWorker.CatalogFile);
            if (!File.Exists(path))
            {
                return new List<CatalogEntry>();
            }
            return XDocument.Load(path).Root.Elements("software").Select(e => new CatalogEntry
            {
                Id = Guid.Parse((string)e.Attribute("id")),
                Name = (string)e.Attribute("name"),
                Version = (string)e.Attribute("version"),
                Installer = (string)e.Attribute("installer"),
                Arguments = (string)e.Attribute("arguments") ?? string.Empty,
                Processes = ((string)e.Attribute("processes") ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList()
            }).ToList();
        }
    }
}
