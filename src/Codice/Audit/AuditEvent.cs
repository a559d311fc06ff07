namespace Codice.Audit
{
    /// <summary>
    /// Levels of the audit log entries. Log.Write drops an entry whose level is above the
    /// configured AuditLogLevel (1 by default), so deletions are kept at the default level and the
    /// other changes only when the level is raised.
    /// </summary>
    public static class AuditEvent
    {
        public const int RepositoryDelete = 1;
        public const int BranchDelete = 1;
        public const int MarkerDelete = 1;

        public const int RepositoryChange = 2;
        public const int BranchChange = 2;
        public const int MarkerChange = 2;
    }
}
