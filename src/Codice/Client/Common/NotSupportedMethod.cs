/*
 * Decides whether an exception means the remote side does not support a called method. CmException
 * never counts, and pipe method-not-found and method-version errors always do. An IOException
 * counts when its message is "End of file" or when its inner exception is a socket connection
 * reset.
 */
using System;
using System.IO;
using System.Net.Sockets;

using Codice.CM.Common;
using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

namespace Codice.Client.Common
{
    public static class NotSupportedMethod
    {
        public static bool IsNotSupportedMethodError(Exception ex)
        {
            //We are throwing the our exceptions when an action is not allowed.
            if (ex is CmException)
                return false;

            return IsPlasticPipeNotSupportedMethodException(ex);
        }

        /// <summary>
        /// A narrower test than IsNotSupportedMethodError: only the version mismatch counts, not
        /// missing methods or dropped connections.
        /// </summary>
        public static bool IsPlasticPipeNotSupportedMethodVersionException(Exception ex)
        {
            return ex is MethodVersionNotSupportedException;
        }

        static bool IsPlasticPipeNotSupportedMethodException(Exception ex)
        {
            if (ex is MethodNotFoundException)
                return true;

            if (ex is MethodVersionNotSupportedException)
                return true;

            if (!(ex is IOException))
                return false;

            // Other I/O errors count only through the connection-reset check below.
            if (ex.Message == "End of file")
                return true;

            if (ex.InnerException == null)
                return false;

            if (!(ex.InnerException is SocketException))
                return false;

            // WSACONNRESET error, aka (10054)
            return ((SocketException)ex.InnerException).SocketErrorCode ==
                SocketError.ConnectionReset;
        }
    }
}
