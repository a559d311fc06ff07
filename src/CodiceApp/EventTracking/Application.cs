namespace CodiceApp.EventTracking
{
    /// <summary>
    /// The program that sends events.
    /// </summary>
    public enum Application : short
    {
        Unknown = 0,
        CmSrv = 1
    }
}
