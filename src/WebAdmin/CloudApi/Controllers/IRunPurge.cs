/*
 * Runs a registered purge by organization name and purge Guid; TryRun returns false and reports
 * the reason through a byte-sized ErrorCode.
 */
#nullable enable

using System;

using Codice.CM.Common;
using PlasticPipe.Server;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IRunPurge
    {
        /// <summary>
        /// The enum is nested in the interface; Ok is first and therefore zero, the default value.
        /// </summary>
        public enum ErrorCode : byte
        {
            Ok,
            NotFound,
            NotAuthor,
            NotReadyToPurge,
            DeletedRepository,
            RepositoryNotAccesible,
        }

        bool TryRun(string organization, Guid purgeId, SEID user, PlasticMethodCall methodCall, out ErrorCode error);
    }
}
