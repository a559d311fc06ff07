namespace Codice.CM.Server.WebSockets
{
    /// <summary>
    /// Identifies which kind of component a websocket client connection belongs to.
    /// </summary>
    public enum ClientType
    {
        Trigger,
        NotifierPlug,
        IssueTrackerPlug,
        CIPlug
    }
}
