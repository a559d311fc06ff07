/*
 * Serializable flat copy of a SEID's data string and group flag, tagged with a numeric id and a
 * name.
 */
using System;

namespace PlasticPipe5.Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicatedSEID
    {
        public ReplicatedSEID(long id, SEID seid, string name)
        {
            // Reads the SEID directly, so a null seid throws, and its password is not carried
            // over.
            data = seid.Data;
            Id = id;
            bIsGroup = seid.IsGroup;
            this.name = name;
        }

        public string data;
        public bool bIsGroup;
        public long Id;
        public string name;
    }
}
