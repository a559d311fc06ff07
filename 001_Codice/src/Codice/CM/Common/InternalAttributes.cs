using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Attributes the server keeps for itself on repository objects. Each has a fixed GUID, the
    /// same on every server so replicated realizations keep their meaning, and a name starting
    /// with '@'. They are hidden from users: attribute lists leave them out and no user
    /// attribute may take their names.
    /// </summary>
    public static class InternalAttributes
    {
        public class InternalAttribute
        {
            public readonly Guid Guid;
            public readonly string Name;

            internal InternalAttribute(Guid guid, string name)
            {
                Guid = guid;
                Name = name;
            }
        }

        public static readonly InternalAttribute HiddenBranch = new InternalAttribute(
            new Guid("6e0e16cc-4d68-4f10-adb1-e630db4c6ad9"), "@HIDDEN_BRANCH");

        public static readonly InternalAttribute RepositoryHashingAlgorithm = new InternalAttribute(
            new Guid("461e3e41-eb09-4072-b061-d66abd72fac2"), "@REPOSITORY_HASHING_ALGORITHM");

        public static readonly InternalAttribute TreesSecurityTimestamp = new InternalAttribute(
            new Guid("7fec8359-c6fb-4f51-8806-960c3055544e"), "@TREES_SECURITY_TIMESTAMP");

        public static readonly InternalAttribute WorkbenchCheckinGate = new InternalAttribute(
            new Guid("8d5dbf84-60fb-4164-b326-57f448bcb2a2"), "@WORKBENCH_CHECKIN_GATE");

        public static readonly InternalAttribute WorkbenchSyncChangeset = new InternalAttribute(
            new Guid("c438b27e-cef3-4867-b05e-1ab6f93e5f6d"), "@WORKBENCH_SYNC_CHANGESET");

        public static readonly InternalAttribute WorkbenchVerifiedChangeset = new InternalAttribute(
            new Guid("cf76e6a2-4864-4328-9266-d7831e120138"), "@WORKBENCH_VERIFIED_CHANGESET");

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

        static readonly InternalAttribute[] mAll = new InternalAttribute[]
        {
            HiddenBranch,
            RepositoryHashingAlgorithm,
            TreesSecurityTimestamp,
            WorkbenchCheckinGate,
            WorkbenchSyncChangeset,
            WorkbenchVerifiedChangeset
        };
    }
}
