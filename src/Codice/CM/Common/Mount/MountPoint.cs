/*
 * Identifies where content is mounted as a chain of GUIDs: a root identity, either the workspace
 * root or the not-loaded root, followed by one link per nested xlink, each holding its parent.
 * BuildForXlink grows the chain, and BuildRootFromSerialization maps a stored root GUID back to
 * one of the two shared root instances. Equality walks the whole chain.
 * BuildXlinkMountPointWithPath ties this to paths by creating a child mount under a parent mount.
 */
using System;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Mount
{
    public class MountPointId : IEquatable<MountPointId>
    {
        public readonly static MountPointId WORKSPACE_ROOT = new MountPointId(new Guid("56E62DD7-241F-41e9-8C6B-DD4CA4513E62"), null);
        public readonly static MountPointId NOT_LOADED_ROOT = new MountPointId(new Guid("9C348B6D-0324-448B-B939-E36B5C11A56F"), null);

        readonly Guid mId;
        readonly MountPointId mParent;

        MountPointId(Guid id, MountPointId parent)
        {
            
            mId = id;
            mParent = parent;
        }

        public bool IsWorkspaceRoot
        {
            // The reference check works because the constructor is private and
            // BuildRootFromSerialization returns the shared static instances instead of new ones.
            get { return ReferenceEquals(this, WORKSPACE_ROOT); }
        }

        public bool IsNotLoadedRoot
        {
            get { return ReferenceEquals(this, NOT_LOADED_ROOT); }
        }

        public bool IsRoot
        {
            // Roots are the instances built with a null parent, such as the two statics.
            get { return mParent == null; }
        }

        public MountPointId Parent
        {
            get { return mParent; }
        }

        public Guid Id
        {
            get { return mId; }
        }

        public static MountPointId BuildForXlink(Guid xlinkId, MountPointId parentMountId)
        {
            CmAssert.CheckForNullParam(parentMountId);

            return new MountPointId(xlinkId, parentMountId);
        }

        public static MountPointId BuildRootFromSerialization(Guid rootId)
        {
            if (IsWorkspaceRootId(rootId))
                return WORKSPACE_ROOT;

            if (IsNotLoadedRootId(rootId))
                return NOT_LOADED_ROOT;

            // Any GUID other than the two root ids fails, so a serialized chain must start from a
            // known root.
            throw new NotSupportedException(string.Format(
                "The root mount {0} is not supported.", rootId));
        }

        public bool IsOnWorkspace()
        {
            // Climbs to the top of the chain. Example: xlink B under xlink A under WORKSPACE_ROOT
            // climbs B, A, root and returns true, while a chain ending at NOT_LOADED_ROOT returns
            // false.
            MountPointId root = this;

            while (root.Parent != null)
                root = root.Parent;

            return root.IsWorkspaceRoot;
        }

        public override int GetHashCode()
        {
            // The hash uses only this level's GUID, so ids with the same GUID under different
            // parents share a hash, but Equals still tells them apart.
            return mId.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MountPointId);
        }

        public bool Equals(MountPointId other)
        {
            if (other == null)
                return false;

            if (mId != other.mId)
                return false;

            // Both must be roots, or both must have parents that are equal in turn, so the
            // comparison recurses up to the top.
            if (mParent == null)
                return other.mParent == null;

            return mParent.Equals(other.mParent);
        }

        static bool IsWorkspaceRootId(Guid id)
        {
            return WORKSPACE_ROOT.Id == id;
        }

        static bool IsNotLoadedRootId(Guid id)
        {
            return NOT_LOADED_ROOT.Id == id;
        }
    }

    public static class BuildXlinkMountPointWithPath
    {
        public static MountPointWithPath Build(
            Xlink xlink,
            string relativeCmPath,
            MountPointWithPath parentMount)
        {
            // The new id's parent is the parent mount's id, and the relative path becomes a full
            // path through the parent mount.
            MountPointId mountId = MountPointId.BuildForXlink(xlink.GUID, parentMount.Id);

            return new MountPointWithPath(
                mountId,
                GetValidXlinkRepositorySpec.Get(
                    xlink, parentMount.RepSpec.Name, parentMount.RepSpec.Server),
                parentMount.GetFullCmPath(relativeCmPath));
        }
    }
}
