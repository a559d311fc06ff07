using System.Collections.Generic;

using PlasticPipe;

namespace Codice.Client.Common.EventTracking
{
    /// <summary>
    /// Tells whether every replication source names the same cloud server.
    /// </summary>
    public static class GetCloudServer
    {
        /// <summary>
        /// Function to return cloud instance name when it is unique
        /// </summary>
        /// <returns>
        /// If the instance is unique, cloud instance plastic server. If it is on-premises 
        /// or the instance name is <null/> or <empty/>, function returns `null`
        /// </returns>
        public static PlasticServer IfUnique(
            List<string> replSourceServers, BuildPlasticServer buildPlasticServer)
        {
            if (replSourceServers == null)
                return null;

            if (replSourceServers.Count == 0)
                return null;

            // use the first as criterion (see checks below for the other ones)
            string firstServerStr = replSourceServers[0];

            PlasticServer firstServer = buildPlasticServer.FromString(firstServerStr);

            // An unparseable first entry ends the check with null.
            if (firstServer == PlasticServer.Invalid)
                return null;

            if (!firstServer.IsCloud)
                return null;

            // The loop starts again at the first entry, which compares equal to itself. A single
            // cloud entry is therefore returned as unique.
            foreach (string otherServerStr in replSourceServers)
            {
                PlasticServer otherServer = buildPlasticServer.FromString(otherServerStr);

                if (!firstServer.EqualsTo(otherServer))
                {
                    // Found a case where two servers in replSourceServers are not equal,
                    // therefore the cloud server is considered as *not unique*
                    return null;
                }
            }

            return firstServer;
        }
    }
}
