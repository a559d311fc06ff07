namespace Codice.CM.Common
{
    public enum RepositoryType : byte
    {
        /// <summary>
        /// Each kind has an explicit byte value from 0 to 13, and Unknown is the zero default.
        /// </summary>
        Unknown = 0,
        VCS = 1,
        WorkspaceStorage = 2,
        BuildArtifacts = 3,
        BuildCache = 4,
        AssetsStorage = 5,
        Project = 6,
        UnityPipeline = 7,
        Workbench = 8,
        /// <summary>
        /// Kinds the storage layer writes on its own repository rows: Branch for storage found
        /// without internal info, Wheel and ShortCut for mount points inside a module path.
        /// </summary>
        Branch = 9,
        Wheel = 10,
        ShortCut = 11,
        /// <summary>
        /// Kinds whose own trees-security timestamp the security manager keeps.
        /// </summary>
        NonSmartReplica = 12,
        Smart = 13
    }
}
