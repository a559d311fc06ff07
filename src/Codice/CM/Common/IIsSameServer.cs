using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Verify if to strings are the same server.
    /// </summary>
    public interface IIsSameServer
    {
        /// <summary>
        /// Get the Guid of a server.
        /// </summary>
        Guid GetServerId(string server);

        /// <summary>
        /// Verify if it's the same as the value this interface has.
        /// </summary>
        bool IsSameServer(string server);

        /// <summary>
        /// Verify if the two value given as parameter are the same server.
        /// </summary>
        bool AreSameServer(string serverA, string serverB);
    }
}
