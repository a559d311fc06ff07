using System;
using System.Text;

using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.Common.Xlinks
{
    /// <summary>
    /// The text shown for an xlink in a review: its client spec and, for a writable xlink with
    /// branch expansion rules, one line per rule such as
    /// "br:/main@repA -&gt; br:/main@repB [user-defined]". A branch that is not found is shown as
    /// its GUID.
    /// </summary>
    public class HumanReadableXlinkDataGenerator
    {
        public HumanReadableXlinkDataGenerator(BranchResolver brResolver)
        {
            mBrResolver = brResolver;
        }

        public string GetXlinkData(RepositorySpec repSpec, Xlink xlink)
        {
            ClientXlink clientXlink = XlinkResolver.Get().ConvertXlinkToClientXlink(xlink, repSpec);

            if (!clientXlink.Writable ||
                clientXlink.ExpansionRules == null ||
                clientXlink.ExpansionRules.Count == 0)
            {
                return clientXlink.GetClientSpec();
            }

            RepositorySpec xlinkRepSpec = XlinkResolver.Get().GetValidRepositorySpec(xlink, repSpec);

            StringBuilder builder = new StringBuilder(clientXlink.GetClientSpec());
            builder.Append(Environment.NewLine);
            builder.Append("Branch expansion rules:\n");

            foreach (ExpansionRule rule in clientXlink.ExpansionRules)
            {
                builder.AppendFormat("br:{0}@{2} -> br:{1}@{3}{4}\n",
                    GetBranchName(repSpec, rule.Branch),
                    GetBranchName(xlinkRepSpec, rule.TargetBranch),
                    repSpec,
                    xlinkRepSpec,
                    rule.bIsUserDefined ? USER_DEFINED : string.Empty);
            }

            return builder.ToString();
        }

        string GetBranchName(RepositorySpec repSpec, Guid branchGuid)
        {
            BranchInfo brInfo = mBrResolver.GetBranchInfo(repSpec, branchGuid);

            if (brInfo == null)
                return branchGuid.ToString();

            return brInfo.Name;
        }

        readonly BranchResolver mBrResolver;

        const string USER_DEFINED = " [user-defined]";
    }
}
