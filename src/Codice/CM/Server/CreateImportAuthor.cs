/*
 * Makes sure an imported author has a SEID record in the repository. Nothing happens when author
 * is null, is the very same object as user (a reference check, not value equality), or already
 * exists there. Otherwise the record is created active on cloud servers or for active users, and
 * inactive in all other cases.
 */
using System;
using Codice.CM.Data;
using Codice.CM.Common;

namespace Codice.CM.Server
{
    internal static class CreateImportAuthor
    {
        internal static void ForRepId(
            uint orgId, RepId repId, SEID user, SEID author)
        {
            if ((author == null) || Object.ReferenceEquals(author, user))
                return;

            ISeidQuery seidQuery = DataQueryFactory.GetSeidQuery();
            if (seidQuery.RepositorySeidExists(orgId, repId, author))
                return;

            if (ServerConf.Get().IsCloud2() ||
                SeidActivatorFactory.Get().IsActiveUser(orgId, author))
            {
                DataStoreFactory.GetSeidStore().CreateActiveSeidForImport(orgId, repId, author);
                return;
            }

            DataStoreFactory.GetSeidStore().CreateInactiveSeid(orgId, repId, author);
        }
    }
}
