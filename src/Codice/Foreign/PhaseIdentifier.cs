namespace Codice.Foreign
{
    /// <summary>
    /// The phases of a sync, in the order a pull or a push goes through them.
    /// </summary>
    public enum PhaseIdentifier
    {
        Compressing,
        Downloading,
        Processing,
        Importing,
        Exporting,
        Uploading
    }
}
