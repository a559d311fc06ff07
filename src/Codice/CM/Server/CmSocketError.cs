using System.Net.Sockets;

namespace Codice.CM.Server
{
    /// <summary>
    /// Tells the socket errors that mean the remote host could not be reached, which are worth
    /// retrying, from the ones that mean it answered or refused.
    /// </summary>
    public static class CmSocketError
    {
        public static bool IsHostUnreachableSocketError(SocketError error)
        {
            switch (error)
            {
                case SocketError.HostUnreachable:
                case SocketError.HostDown:
                case SocketError.HostNotFound:
                case SocketError.NetworkUnreachable:
                case SocketError.NetworkDown:
                case SocketError.TryAgain:
                case SocketError.TimedOut:
                    return true;
                default:
                    return false;
            }
        }
    }
}
