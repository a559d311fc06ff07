namespace Codice.CM.Server
{
    /// <summary>
    /// A topic of an active alert channel. The overloads with arguments take a composite format
    /// string.
    /// </summary>
    public interface IActiveAlertTopic
    {
        void Info(string message);
        void Info(string message, params object[] args);
        void Warning(string message);
        void Warning(string message, params object[] args);
        void Error(string message);
        void Error(string message, params object[] args);
        void Critical(string message);
        void Critical(string message, params object[] args);
    }
}
