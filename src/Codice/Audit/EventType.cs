namespace Codice.Audit
{
    /// <summary>
    /// Audit levels of the events written by Log.Write. An entry is kept when its level is not
    /// above the configured AuditLogLevel (1 by default).
    /// </summary>
    public static class EventType
    {
        public const int AccessDenied = 1;
        public const int ChangesetDeleted = 1;
    }
}
