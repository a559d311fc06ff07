using System;

namespace Codice.CM.Server.ReadOnly
{
    /// <summary>
    /// When the backup-readonly configuration is active the repositoryId sent on
    /// the protocol is the target RepId. However, some places
    /// may send 'RepositoriesId' by mistake. This class is a helper to interpret
    /// explicitly that request (for repository-independent operations).
    /// </summary>
    public static class BackupTargetIds
    {
        public static bool IsRepositoriesId(Common.RepId repId)
        {
            return RepositoriesId.Equals(repId);
        }

        /// <summary>
        /// Repository-independent requests are recognized by carrying RepId.Invalid, compared
        /// through RepId.Equals.
        /// </summary>
        public static readonly Common.RepId RepositoriesId = Common.RepId.Invalid;
    }
}
