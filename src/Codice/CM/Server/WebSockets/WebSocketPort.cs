/*
 * Holds one constant, DefaultPort, whose value is 7111.
 */
namespace Codice.CM.Server.WebSockets
{
    internal class WebSocketPort
    {
        internal const int DefaultPort = 7111;
    }
}
