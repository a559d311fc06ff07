/*
 * Gathers cloaked rules as string lists from global rules for a repository, client rules,
 * workspace rules, and rules downloaded for one changeset id. It also reports whether workspace
 * rules changed locally.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public interface ICloakedRulesLoader
    {
        List<string> GetGlobalRules(RepositorySpec repSpec);

        List<string> GetClientRules();

        List<string> GetWorkspaceRules();

        List<string> DownloadRulesFromServer(
            RepositoryInfo repInfo, long csetId);

        bool AreWorkspaceRulesLocallyChanged();
    }
}
