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
        CIPlug,
        // The names the register protocol uses for a trigger connection.
        TriggerPlug = Trigger,
        MergeTrigger = Trigger
    }
}
