using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;

namespace Codice.CM.Server.Git.Lfs
{
    internal static class GitLfsTransientError
    {
        /// <summary>
        /// Returns true when a retry may succeed: I/O errors, timeouts, HTTP failures with no
        /// status, 408, 429 and any 5xx. A refused address always returns false, even when it is
        /// wrapped in an I/O error.
        /// </summary>
        internal static bool Is(System.Exception ex)
        {
            // check the full exception chain because HttpClient can surface the
            // connection refusal as inner exceptions of the HttpRequestException.
            if (IsRefusedAddress(ex))
                return false;

            if (ex is IOException || ex is TimeoutException)
                return true;

            if (!(ex is HttpRequestException httpRequestException))
                return false;

            // a null status code means no HTTP exchange completed - all of those are I/O or connection level failures.
            if (httpRequestException.StatusCode == null)
                return true;

            int status = (int)httpRequestException.StatusCode.Value;

            switch (status)
            {
                case 408:
                case 429:
                    return true;
            }

            return status >= 500;
        }

        static bool IsRefusedAddress(System.Exception ex)
        {
            // Walks the whole InnerException chain. A null exception yields false.
            for (; ex != null; ex = ex.InnerException)
            {
                if (ex is SocketException socketException &&
                    socketException.SocketErrorCode == SocketError.AccessDenied)
                    return true;
            }

            return false;
        }
    }
}
