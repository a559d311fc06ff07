namespace Codice.Audit
{
    /// <summary>
    /// Audit levels of data changes written by Log.Write: deletions are kept at the default
    /// AuditLogLevel (1), modifications only when the level is raised to 2.
    /// </summary>
    public static class Action
    {
        public const int Delete = 1;
        public const int Modify = 2;
    }
}
