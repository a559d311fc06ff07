using System;

using Codice.CM.Common;
using Codice.CM.Server;
using PlasticPipe.Server;

namespace WebAdmin.StorageApi.Controllers
{
    /// <summary>
    /// Provides methods to abort write operations when a repository is in read-only mode.
    /// </summary>
    internal static class AbortWriteOperationIfNeeded
    {
        /// <summary>
        /// Aborts a write operation if the repository is in read-only mode.
        /// </summary>
        /// <param name="organization">The name of the organization.</param>
        /// <param name="repInfo">Repository information.</param>
        /// <param name="methodCall">The method call containing the write operation details.</param>
        /// <exception cref="Exception">Thrown if the operation is aborted due to read-only mode.</exception>
        internal static void Check(
            string organization,
            RepositoryInfo repInfo,
            PlasticMethodCall methodCall)
        {
            // The organization name is resolved to its numeric id here because the read-only check
            // takes the id, not the name.
            uint org = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);

            // The name callback ignores its argument and always returns repInfo.Name, so the check
            // only ever sees this repository's name.
            CheckReadonlyModes.AbortWriteOperationIfNeeded(
                org,
                repInfo.Id,
                Guid.Empty,
                methodCall,
                (_) => { return repInfo.Name; });
        }
    }
}
