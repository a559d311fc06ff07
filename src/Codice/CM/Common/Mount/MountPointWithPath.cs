/*
 * Pairs a mount id with its repository spec (MountPoint) and adds the path where the mount sits
 * (MountPointWithPath), so paths can be converted between a mount's own coordinates and full
 * paths. Both roots are given the path "/". Equality and hashing in both classes use only the
 * mount id, so two instances with different repository specs or paths but the same id count as
 * equal.
 */
using System;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Mount
{
    public class MountPoint : IEquatable<MountPoint>
    {
        public readonly MountPointId Id;
        public readonly RepositorySpec RepSpec;

        public MountPoint(MountPointId id, RepositorySpec repSpec)
        {
            CmAssert.CheckForNullParams(id, repSpec);

            Id = id;
            RepSpec = repSpec;
        }

        public static MountPoint BuildWorkspaceRootMountPoint(RepositorySpec repSpec)
        {
            return new MountPoint(MountPointId.WORKSPACE_ROOT, repSpec);
        }

        public static MountPoint BuildNotLoadedRootMountPoint(RepositorySpec repSpec)
        {
            return new MountPoint(MountPointId.NOT_LOADED_ROOT, repSpec);
        }

        public bool IsNotLoadedRoot
        {
            get { return Id.IsNotLoadedRoot; }
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MountPoint);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public bool Equals(MountPoint other)
        {
            if (other == null)
                return false;

            return Id.Equals(other.Id);
        }
    }

    public class MountPointWithPath : IEquatable<MountPointWithPath>
    {
        /// <summary>
        /// Delegates to the MountPoint overload, so the parameter checks of both constructors
        /// apply.
        /// </summary>
        public MountPointWithPath(
            MountPointId mountId,
            RepositorySpec repSpec,
            string mountPath)
            : this(new MountPoint(mountId, repSpec), mountPath)
        {
        }

        public MountPointWithPath(MountPoint mount, string mountPath)
        {
            CmAssert.CheckForNullParams(mount);
            CmAssert.CheckForEmptyStringParam(mountPath);

            mMount = mount;
            mMountPath = mountPath;
        }

        public MountPointId Id { get { return mMount.Id; } }
        public RepositorySpec RepSpec { get { return mMount.RepSpec; } }
        public string MountPath { get { return mMountPath; } }

        public MountPoint Mount { get { return mMount; } }

        public bool IsWorkspaceRoot
        {
            get { return mMount.Id.IsWorkspaceRoot; }
        }

        public bool IsNotLoadedRoot
        {
            get { return mMount.Id.IsNotLoadedRoot; }
        }

        public bool IsRoot { get { return mMount.Id.IsRoot; } }

        public static MountPointWithPath BuildWorkspaceRootMountPoint(RepositoryInfo repInfo)
        {
            return BuildWorkspaceRootMountPoint(repInfo.GetRepSpec());
        }

        public static MountPointWithPath BuildWorkspaceRootMountPoint(RepositorySpec repSpec)
        {
            return new MountPointWithPath(
                MountPoint.BuildWorkspaceRootMountPoint(repSpec), "/");
        }

        public static MountPointWithPath BuildNotLoadedRootMountPoint(RepositoryInfo repInfo)
        {
            return BuildNotLoadedRootMountPoint(repInfo.GetRepSpec());
        }

        public static MountPointWithPath BuildNotLoadedRootMountPoint(RepositorySpec repSpec)
        {
            return new MountPointWithPath(
                MountPoint.BuildNotLoadedRootMountPoint(repSpec), "/");
        }

        /// <summary>
        /// Roots return cmPath unchanged. For a mount at "/lib", "/src/a.c" becomes "/lib/src/a.c",
        /// and "/" becomes "/lib" rather than "/lib/".
        /// </summary>
        public string GetFullCmPath(string cmPath)
        {
            if (IsRoot)
                return cmPath;

            if (cmPath == "/")
                return MountPath;

            return MountPath + cmPath;
        }
        /// <summary>
        /// Inverse of GetFullCmPath. For a mount at "/lib", "/lib/src/a.c" becomes "/src/a.c", and
        /// "/lib" becomes "/".
        /// </summary>
        public string GetRelativeCmPath(string cmPath)
        {
            if (IsRoot)
                return cmPath;

            if (string.IsNullOrEmpty(cmPath))
                return cmPath;

            if (MountPath == cmPath)
                return "/";

            // Cuts the first MountPath.Length characters without comparing them, so cmPath is
            // expected to lie under this mount. A string shorter than MountPath makes Substring
            // throw.
            return cmPath.Substring(MountPath.Length);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MountPointWithPath);
        }

        /// <summary>
        /// Kept in step with Equals: both look only at the mount id.
        /// </summary>
        public override int GetHashCode()
        {
            return mMount.Id.GetHashCode();
        }

        public bool Equals(MountPointWithPath other)
        {
            if (other == null)
                return false;

            return mMount.Id.Equals(other.mMount.Id);
        }

        readonly MountPoint mMount;
        readonly string mMountPath;
    }
}
