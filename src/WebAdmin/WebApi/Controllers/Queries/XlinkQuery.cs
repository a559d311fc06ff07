/*
 * Builds readable text describing the xlink found at a path in a changeset, and lists the xlinks
 * in a changeset tree. GetData is shared by GetXlinkData, which wraps the text in a UTF-8 stream,
 * and GetDataFile, which writes it to a temporary file. It loads the parent directory of the path
 * without recursion, finds the child by name and returns the xlink's client spec. For
 * relative-server xlinks it also resolves the target repository and refreshes the changeset id
 * from the changeset GUID. For writable xlinks with rules it appends the branch expansion rules,
 * named through XlinkObjectSolver. Handlers come from ServiceGarage on each call, and every server
 * call goes through AuthenticatedCall.RunForOrganization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;
using PlasticPipe.Server;

using TreeNode = Codice.CM.Common.Tree.TreeNode;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Common = Codice.CM.Common;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal class XlinkQuery : IXlinkQuery
    {
        Stream IXlinkQuery.GetXlinkData(
            string organization,
            Common.RepId repId,
            int csetId,
            string path,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            string data = GetData(organization, repId, csetId, path, seid, methodCall);
            // Null or empty text produces a null stream rather than an empty one.
            if (string.IsNullOrEmpty(data))
                return null;

            return new MemoryStream(Encoding.UTF8.GetBytes(data));
        }

        public List<Xlink> GetXlinksInTree(
            string organization,
            Common.RepId repId,
            int csetId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // The whole tree from the root is loaded in one recursive request and then walked in
            // memory.
            TreeNode root = AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => GetItemHandler().GetChangesetTree(
                    Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                    repId,
                    csetId,
                    "/",
                    TreeOptions.Recursive,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName));

            List<Xlink> xlinks = new List<Xlink>();
            // An explicit stack keeps deep trees from growing the call stack. Children are pushed
            // and popped in reverse, so the list is not in tree order.
            Stack<TreeNode> nodes = new Stack<TreeNode>();
            nodes.Push(root);
            while(nodes.Count > 0)
            {
                TreeNode node = nodes.Pop();
                if (node == null)
                    continue;

                // Traversal continues below an xlink node as well, so any children it has are
                // still visited.
                if (XlinkTreeNode.IsXlinkNode(node))
                {
                    xlinks.Add(XlinkTreeNode.GetXlink(node));
                }

                if (!node.HasChildren)
                    continue;

                foreach(TreeNode child in node.Children)
                    nodes.Push(child);
            }

            return xlinks;
        }

        internal static string GetDataFile(
            string organization,
            Common.RepId repId,
            long csetId,
            string path,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            string data = GetData(organization, repId, csetId, path, seid, methodCall);
            if (string.IsNullOrEmpty(data))
                return null;

            // The file gets a random name in the system temp folder, and nothing here deletes it.
            string tempFile = Path.Combine(
                Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllText(tempFile, data, Encoding.UTF8);

            return tempFile;
        }

        private static string GetData(
            string organization,
            Common.RepId repId,
            long csetId,
            string path,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // A path such as "/src/lib" gives parent "/src" and item name "lib", and the parent is
            // loaded with TreeOptions.None, so only its direct children are available.
            string itemParentPath = GetParentPath(path);

            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            string clientMachine = CmEnvironment.MachineName;
            TreeNode parentNode = AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => GetItemHandler().GetChangesetTree(
                    orgId,
                    repId,
                    csetId,
                    itemParentPath,
                    TreeOptions.None,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    clientMachine));

            // A missing parent, or a parent without children, means there is no item to describe,
            // so null is returned.
            if (parentNode == null || !parentNode.HasChildren)
                return null;

            TreeNode node = parentNode.GetChildByName(GetItemName(path));
            if (node == null || !XlinkTreeNode.IsXlinkNode(node))
                return null;

            ClientXlink clientXlink = ClientXlink.Clone(XlinkTreeNode.GetXlink(node));
            // A xlink that is not relative-server is described as stored. Only relative ones go on
            // to look up the target repository by its spec name.
            if (!clientXlink.RelativeServer)
                return clientXlink.GetClientSpec();

            RepositoryInfo repInfo = AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => GetRepositoryHandler().GetRepositoryInfo(
                    orgId,
                    clientXlink.RepSpec.Name,
                    seid,
                    clientMachine));

            // If the target repository is not found, the spec is returned without refreshing the
            // changeset id.
            if (repInfo == null)
                return clientXlink.GetClientSpec();

            // The changeset id is replaced by the id found for the xlink's changeset GUID in the
            // target repository. GetXlinkedChangesetId falls back to the stored id.
            clientXlink.ChangesetId = GetXlinkedChangesetId(
                organization, repInfo.Id, clientXlink, seid, methodCall);

            // Read-only xlinks, and xlinks with null or empty rules, get no rules block.
            if (!clientXlink.Writable ||
                clientXlink.ExpansionRules == null ||
                clientXlink.ExpansionRules.Count == 0)
            {
                return clientXlink.GetClientSpec();
            }

            // The spec and the rules block are joined by Environment.NewLine, while the rule lines
            // themselves end with "\n".
            return clientXlink.GetClientSpec() + Environment.NewLine +
                GetReadableExpansionRules(
                    organization, orgId, repId, repInfo.Id, seid, clientMachine, methodCall, clientXlink);
        }

        private static long GetXlinkedChangesetId(
            string organization,
            Common.RepId repId,
            ClientXlink xlink,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            ChangesetInfo changeset = AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => GetItemHandler().GetChangesetInfo(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization),
                repId,
                xlink.ChangesetGuid,
                Constants.IMPLICIT_TRANSACTION,
                seid,
                CmEnvironment.MachineName));

            if (changeset != null)
                return changeset.ChangesetId;

            return xlink.ChangesetId;
        }

        private static string GetParentPath(string path)
        {
            if (path == "/")
                return path;

            // The text before the last slash is kept, so "/src/lib" becomes "/src". A path with no
            // slash has an empty parent.
            int index = path.LastIndexOf("/");
            if (index == -1)
                return string.Empty;

            return path.Remove(index);
        }

        private static string GetItemName(string path)
        {
            // A trailing slash gives an empty name, which GetChildByName is then asked to find.
            if (path.EndsWith("/"))
                return string.Empty;

            int index = path.LastIndexOf("/");
            if (index == -1)
                return path;

            return path.Substring(index + 1);
        }

        private static string GetReadableExpansionRules(
            string organization,
            uint orgId,
            Common.RepId parentRepId,
            Common.RepId targetRepId,
            SEID seid,
            string clientMachine,
            PlasticMethodCall methodCall,
            ClientXlink clientXlink)
        {
            // Source branch names come from the parent repository and target branch names from the
            // xlinked one. Every rule GUID becomes a key, so the indexers below always find their
            // entry.
            Dictionary<Guid, string> guidToNames = XlinkObjectSolver.SolveBranches(
                organization,
                seid,
                parentRepId,
                targetRepId,
                GetBranchHandler(),
                methodCall,
                clientXlink);

            RepositorySpec parentRepSpec = AuthenticatedCall.RunForOrganization(
                organization,
                seid,
                methodCall,
                () => GetRepositoryHandler().GetRepositoryInfo(
                    orgId,
                    parentRepId,
                    seid,
                    clientMachine)).GetRepSpec();

            StringBuilder builder = new StringBuilder("Branch expansion rules:\n");
            foreach (ExpansionRule rule in clientXlink.ExpansionRules)
            {
                // A rule from "main" to "main/task" that is user-defined prints as
                // "br:main@<parent spec> -> br:main/task@<xlink spec> [user-defined]".
                builder.AppendFormat("br:{0}@{2} -> br:{1}@{3}{4}\n",
                    guidToNames[rule.Branch],
                    guidToNames[rule.TargetBranch],
                    parentRepSpec,
                    clientXlink.RepSpec,
                    rule.bIsUserDefined ? USER_DEFINED : string.Empty);
            }
            return builder.ToString();
        }

        private static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService("ItemHandler");
        }

        private static IServerRepositoryHandler GetRepositoryHandler()
        {
            return (IServerRepositoryHandler)ServiceGarage.Get().FindExternalService("RepositoryHandler");
        }

        private static IServerBranchHandler GetBranchHandler()
        {
            return (IServerBranchHandler)ServiceGarage.Get().FindExternalService("BranchHandler");
        }

        private const string USER_DEFINED = " [user-defined]";
    }
}
