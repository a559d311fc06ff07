namespace Codice.Audit
{
    /// <summary>
    /// Audit levels by area, for Log.Write.
    /// </summary>
    public static class Types
    {
        public static class Area
        {
            public const int Security = 1;
        }
    }
}
