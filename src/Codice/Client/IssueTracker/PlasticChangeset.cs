using System;
using System.Collections.Generic;

namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// A checked-in changeset handed to an extension to log on its tasks. Children are the
    /// changesets of the merged or replicated branch that it brings.
    /// </summary>
    public class PlasticChangeset
    {
        public long Id { get; set; }
        public Guid Guid { get; set; }
        public DateTime Date { get; set; }
        public string Owner { get; set; }
        public string Comment { get; set; }
        public string Branch { get; set; }
        public string Repository { get; set; }
        public string RepositoryServer { get; set; }
        public PlasticItem[] Items { get; set; } = new PlasticItem[0];
        public List<PlasticChangeset> Children { get; set; } = new List<PlasticChangeset>();
    }
}
