/*
 * Serializable options for a replication run; changeset bounds default to -1, which counts as
 * unset.
 */
using System;

namespace PlasticPipe5.Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicationParameters
    {
        public long BaseChangeset = -1;
        public long StartChangeset = -1;
        public long EndChangeset = -1;

        public long[] MissingCs;

        public bool FetchAcls;

        public bool CreatePackage;

        /// <summary>
        /// True only with CreatePackage and a start or end changeset of zero or more; e.g.
        /// StartChangeset 5, EndChangeset -1 gives true.
        /// </summary>
        public bool IsPartialReplicationPackage() { return
                CreatePackage &&
                (StartChangeset >= 0 ||
                 EndChangeset >= 0);
        }
    }
}
