/*
 * Enumerates websocket message actions, with None as the zero default.
 */
namespace Codice.CM.Server.WebSockets
{
    public enum MessageActionType
    {
        None,
        Login,
        Register,
        Response,
        Error
    }
}
