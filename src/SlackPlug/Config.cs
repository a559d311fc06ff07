namespace SlackPlug
{
    /// <summary>
    /// Settings read from JSON by ParseConfig: the bot token the messages are posted with.
    /// </summary>
    public class Config
    {
        public string SlackToken;
    }
}
