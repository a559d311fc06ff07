namespace Codice.Client.Common
{
    /// <summary>
    /// Another name a server is known by. The server side resolves no aliases, so
    /// CmConnection.GetAlias gives none.
    /// </summary>
    public class ServerAlias
    {
    }
}
