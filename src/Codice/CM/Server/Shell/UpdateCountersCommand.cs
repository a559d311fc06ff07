/*
 * Recomputes the stored per-repository usage for one organization or for all of them, as a shell
 * command. Run loads the organizations, picks ids from the line's extra text and fetches the
 * partial usages once; a failure in any of those steps prints its message and returns result 1.
 * Each organization is then updated with its partial usage and freshly counted overrides. A
 * failure there is printed and the loop moves on, so the command still ends with result 0.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.Usage;
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class UpdateCountersCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter channelPrinter =
                new ProcessChannelPrinter(line.Id, line.Command, channel);

            Organizations organizations;
            IList<uint> orgIds;
            List<OrganizationPartialUsagePerRepository> partialUsages;
            try
            {
                organizations = Organizations.Get();

                orgIds = GetOrganizationIdsToUpdate(line.ExtraInfo, organizations);

                partialUsages = ServerPartialUsage.GetPartialRepositoryUsages();
            }
            catch (Exception ex)
            {
                channelPrinter.Print(ex.Message);
                channelPrinter.WriteCommandResult(1);
                return;
            }

            // Errors are caught per organization, so one bad organization does not stop the
            // remaining ones.
            foreach (uint orgId in orgIds)
            {
                try
                {
                    UpdateOrganizationUsage(orgId, partialUsages, channelPrinter);
                }
                catch (Exception ex)
                {
                    channelPrinter.Print("ERROR updating usage for organization \"{0}\"", orgId);
                    channelPrinter.Print(ex.Message);
                }
            }

            // Reports 0 even when some organizations failed above; those failures show up only in
            // the printed text.
            channelPrinter.WriteCommandResult(0);
        }

        static IList<uint> GetOrganizationIdsToUpdate(
            string extraInfo, Organizations organizations)
        {
            // Trimming first makes whitespace-only text count as empty, so "   " selects every
            // organization.
            if (!string.IsNullOrEmpty(extraInfo))
            {
                extraInfo = extraInfo.Trim();
            }

            if (string.IsNullOrEmpty(extraInfo))
            {
                return organizations.GetAllOrganizationIds();
            }

            uint orgId;
            // " 42 " becomes [42]. "-1" or "abc" fails to parse and reaches the throw, which Run
            // turns into result 1.
            if (uint.TryParse(extraInfo, out orgId))
            {
                return new List<uint>() { orgId };
            }

            throw new Exception("'" + extraInfo + "' is not a valid orgId.");
        }

        static void UpdateOrganizationUsage(
            uint orgId,
            List<OrganizationPartialUsagePerRepository> partialUsages,
            ProcessChannelPrinter channelPrinter)
        {
            channelPrinter.Print("Updating usage for organization \"{0}\"...", orgId);

            // The partial usage may be null when no entry matches this organization.
            UsagePerRepositoryFile.UpdateOrganizationUsageWithOverrides(
                orgId,
                GetPartialUsage(partialUsages, orgId),
                GetOverrides(orgId));

            channelPrinter.Print("...organization \"{0}\" updated", orgId);
        }

        static Dictionary<RepId, RespositoryUsageOverrides> GetOverrides(uint orgId)
        {
            Dictionary<RepId, RespositoryUsageOverrides> result =
                new Dictionary<RepId, RespositoryUsageOverrides>();

            // Builds one overrides entry per repository, keyed by RepId. Add throws if the same
            // RepId appears twice, which fails only this organization.
            List<RepositoryInfo> repositories =
                RepositoryQueryFactory.Get().GetAllRepositories(orgId, null);

            foreach (RepositoryInfo repo in repositories)
            {
                RepId repId = repo.Id;
                RespositoryUsageOverrides overrides = new RespositoryUsageOverrides();

                // Each count is a separate query per repository, so the cost grows with the number
                // of repositories.
                overrides.BranchesCount =
                    (uint)DataQueryFactory.Get().GetBranchCount(orgId, repId);

                overrides.ChangesetsCount =
                    (uint)DataQueryFactory.Get().GetChangesetsCount(orgId, repId);

                overrides.FilesOver100MBCount =
                    (uint)GetRevisionsOver100MBCount(orgId, repId);

                result.Add(repId, overrides);
            }

            return result;
        }

        static OrganizationPartialUsagePerRepository GetPartialUsage(
            List<OrganizationPartialUsagePerRepository> partialUsages,
            uint orgId)
        {
            // A null list and a list with no matching OrgId both give null. When several entries
            // match, the first one wins.
            if (partialUsages == null)
                return null;

            foreach (OrganizationPartialUsagePerRepository partialUsage in partialUsages)
            {
                if (partialUsage.OrgId == orgId)
                    return partialUsage;
            }

            return null;
        }

        static int GetRevisionsOver100MBCount(uint orgId, RepId repId)
        {
            Predicate notBlocked = new Predicate("!=", (short)0);
            notBlocked.FieldType = EnumQueryAttributeType.RevisionType;

            Predicate isFile = new Predicate("!=", (short)3);
            isFile.FieldType = EnumQueryAttributeType.RevisionType;

            // 104857600 is 100 × 1024 × 1024. Because the operator is ">", a size exactly equal to
            // it is not counted.
            Predicate isOver100MB = new Predicate(">", 104857600u);
            isOver100MB.FieldType = EnumQueryAttributeType.RevisionSize;

            // Operators holds one entry fewer than Conditions: each "AND" joins the condition
            // before it to the one after it, so all three predicates must hold.
            Condition condition = new Condition();
            condition.Conditions.Add(notBlocked);
            condition.Operators.Add("AND");

            condition.Conditions.Add(isFile);
            condition.Operators.Add("AND");

            condition.Conditions.Add(isOver100MB);

            Query query = new Query();
            query.ObjectType = EnumQueryObjectType.Revision;
            query.Conditions = condition;

            // The count is the size of the returned list, so every matching revision is fetched
            // just to be counted.
            return DataQueryFactory.Get().GetObjectsForRepositoryQuery(orgId, repId, query).Count;
        }
    }
}
