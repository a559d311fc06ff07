/*
 * Identifies the calling application as a short. Unknown is 0 and each later member takes the next
 * value, so Server is 1 and the last member is 32. New members belong at the end, since inserting
 * one earlier shifts every value after it.
 */
namespace Codice.Client.Common.EventTracking
{
    public enum ApplicationIdentifier : short
    {
        Unknown = 0,
        Server,
        Plastic,
        Gluon,
        VisualStudioPackage,
        ShellExtension,
        UnityExe,
        Eclipse,
        Rider,
        IntelliJ,
        Crucible,
        Bamboo,
        TeamCity,
        Polarion,
        Maven,
        GoCD,
        Fmod,
        CmShell,
        Cm,
        Unreal,
        UnityPackage,
        Plasticfs,
        UnityAssetStorePlugin,
        PlasticCrossPlatform,
        GluonCrossPlatform,
        CloudDrive,
        UnrealEditor,
        Wwise,
        VisualStudioCode,
        Blender,
        VisualStudioStandaloneExtension,
        VCSTray,
        UVCSDesktop
    }
}
