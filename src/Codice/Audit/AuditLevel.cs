namespace Codice.Audit
{
    /// <summary>
    /// Audit levels by severity, for Log.Write.
    /// </summary>
    public static class AuditLevel
    {
        public const int Warning = 1;
    }
}
