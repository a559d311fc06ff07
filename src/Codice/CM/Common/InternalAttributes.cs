/*
 * Fixed name and GUID pairs for attributes the server reserves, with checks that tell whether a
 * given GUID or name is one of them. Both checks walk the mAll array in order. An attribute left
 * out of mAll is never reported as internal, even if it is declared here.
 */
using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Attributes the server itself keeps on repository objects (hidden branches,
    /// repository hashing algorithm, security timestamps, workbench state). Each has
    /// a fixed name and GUID; users cannot create attributes with either.
    /// </summary>
    public static class InternalAttributes
    {
        /// <summary>
        /// Pairs one reserved name with its GUID. The constructor is internal, so only this
        /// assembly can create new entries.
        /// </summary>
        public class InternalAttribute
        {
            internal InternalAttribute(string name, Guid guid)
            {
                mName = name;
                mGuid = guid;
            }

            public string Name { get { return mName; } }

            public Guid Guid { get { return mGuid; } }

            readonly string mName;
            readonly Guid mGuid;
        }

        public static readonly InternalAttribute HiddenBranch = new InternalAttribute(
            "@HIDDEN_BRANCH", new Guid("5a36ae4c-1e57-4f06-817f-2dfb9fb7c99a"));

        public static readonly InternalAttribute RepositoryHashingAlgorithm = new InternalAttribute(
            "@REPOSITORY_HASHING_ALGORITHM", new Guid("324027c4-ed33-4dab-981d-890b4b54d882"));

        public static readonly InternalAttribute TreesSecurityTimestamp = new InternalAttribute(
            "@TREES_SECURITY_TIMESTAMP", new Guid("b54a8364-1f41-4a4a-9d30-71dfdae6fcf6"));

        public static readonly InternalAttribute WorkbenchSyncChangeset = new InternalAttribute(
            "@WORKBENCH_SYNC_CHANGESET", new Guid("27b1a820-28d3-4bd2-9af7-d75c5efd010e"));

        public static readonly InternalAttribute WorkbenchVerifiedChangeset = new InternalAttribute(
            "@WORKBENCH_VERIFIED_CHANGESET", new Guid("9e9861b1-166b-49ce-af4d-d9a24b796762"));

        public static readonly InternalAttribute WorkbenchCheckinGate = new InternalAttribute(
            "@WORKBENCH_CHECKIN_GATE", new Guid("57734646-8626-43a2-99c0-ff5d3b813a94"));

        /// <summary>
        /// Compares GUIDs exactly. Guid.Empty returns false because none of the listed GUIDs is
        /// empty.
        /// </summary>
        public static bool IsInternal(Guid guid)
        {
            foreach (InternalAttribute attribute in mAll)
            {
                if (attribute.Guid == guid)
                    return true;
            }

            return false;
        }

        public static bool IsInternal(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            foreach (InternalAttribute attribute in mAll)
            {
                if (string.Equals(attribute.Name, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Static initializers run in textual order, so this array must stay below the six fields.
        /// Placed above them, it would hold nulls, and both checks would throw on the first entry.
        /// </summary>
        static readonly InternalAttribute[] mAll = new InternalAttribute[]
        {
            HiddenBranch,
            RepositoryHashingAlgorithm,
            TreesSecurityTimestamp,
            WorkbenchSyncChangeset,
            WorkbenchVerifiedChangeset,
            WorkbenchCheckinGate
        };
    }
}
