namespace Codice.Client.Common.Connection.ServerAlias
{
    /// <summary>
    /// Another name for a server string. CmConnection.GetAlias finds none.
    /// </summary>
    public class ServerAlias
    {
    }
}
