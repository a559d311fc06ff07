/*
 * Contract for looking up the changeset for a Collab commit SHA in a repository, for a given user
 * within a method call.
 */
using System;

using Codice.CM.Common;
using PlasticPipe.Server;
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IGetChangesetFromCollabCommit
    {
        ChangesetFromCollabCommitResponse Get(
            string organization,
            Guid repGuid,
            string collabCommitSha,
            SEID user,
            PlasticMethodCall methodCall);
    }
}
