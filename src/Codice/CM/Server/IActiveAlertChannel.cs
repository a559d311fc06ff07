namespace Codice.CM.Server
{
    /// <summary>
    /// A channel of active alerts: callers create a topic on it and send their messages to that
    /// topic.
    /// </summary>
    public interface IActiveAlertChannel
    {
        IActiveAlertTopic CreateTopic(string topicName);
    }
}
