using System;

using Codice.CM.Common;

namespace DatalayerFs.Serializers.Workspaces.UvcsConnection
{
    /// <summary>
    /// A repository on some server that workspace revisions take their data from: a row of the
    /// blob target repositories file (server string, then UInt32 id and module id).
    /// </summary>
    internal readonly struct RepIdSpecRow : IEquatable<RepIdSpecRow>
    {
        internal readonly string Server;
        internal readonly RepId RepId;

        internal RepIdSpecRow(string server, RepId repId)
        {
            Server = server;
            RepId = repId;
        }

        public bool Equals(RepIdSpecRow other)
        {
            return string.Equals(Server, other.Server, StringComparison.Ordinal) && RepId.Equals(other.RepId);
        }

        public override bool Equals(object obj)
        {
            return obj is RepIdSpecRow other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Server, RepId);
        }
    }
}
