/*
 * Decides whether an exception from LFS traffic is worth retrying. A socket access-denied error
 * anywhere in the inner-exception chain always makes it non-transient. Otherwise I/O and timeout
 * errors, HTTP failures without a status code, and statuses 408, 429 or any 5xx count as
 * transient.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;

namespace Codice.CM.Server.Git.Lfs
{
    internal static class GitLfsTransientError
    {
        internal static bool Is(Exception ex)
        {
            if (IsRefusedAddress(ex))
                return false;

            if (ex is IOException or TimeoutException)
                return true;

            if (ex is not HttpRequestException httpRequestException)
                return false;

            // With no status code, no HTTP response was received, so the failure is treated as
            // transient.
            if (!httpRequestException.StatusCode.HasValue)
                return true;

            int statusCode = (int)httpRequestException.StatusCode.Value;
            // For example, 404 gives false, while 429 and 503 give true.
            return statusCode is 408 or 429
                || statusCode >= 500;
        }

        static bool IsRefusedAddress(Exception ex)
        {
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                if (current is SocketException socketException
                    && socketException.SocketErrorCode == SocketError.AccessDenied)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
