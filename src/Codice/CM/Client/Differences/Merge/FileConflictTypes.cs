namespace Codice.CM.Client.Differences.Merge
{
    /// <summary>
    /// Automatic: only one contributor changed the region, or both changed it alike. Resolved:
    /// its lines were chosen one by one (FileConflict.LinesOrigins). NotAutomatic: both changed
    /// it differently, and a user has to decide.
    /// </summary>
    public enum FileConflictTypes
    {
        Automatic,
        NotAutomatic,
        Resolved
    }
}
