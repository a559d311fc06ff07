/*
 * Declares incident severities with explicit numbers and an ordered list of pipeline phases whose
 * numbers come implicitly from position.
 */
namespace HalPlug.Plans
{
    /// <summary>
    /// Declaration order differs from numeric order: SUCCESS is 0, FAILURE 1, RUNNING 2, WARNING 3,
    /// and CHECKCONNERROR sits below zero at -1. Comparisons on the numbers follow the values, not
    /// this listing.
    /// </summary>
    public enum IncidentSeverity
    {
        CHECKCONNERROR = -1,
        RUNNING = 2,
        SUCCESS = 0,
        WARNING = 3,
        FAILURE = 1,
        ALL = 4
    }

    /// <summary>
    /// Values start at zero with None and increase by one per member, so reordering or inserting
    /// renumbers every phase after that point.
    /// </summary>
    public enum Phase
    {
        None,
        CheckPlasticConnection,
        CheckLoggerConnection,
        InitLoggerBuild,
        CheckHosts,
        CheckFreeSpaceAuxFolder,
        CheckFreeSpaceReleasesFolder,
        CheckJunoFreeSize,
        UpgradeServer,
        BuildPlasticTrunkBasedDevStage1,
        BuildNunitNetFramework,
        BuildPlasticTrunkBasedDevStage1B,
        TestStage1Plastic,
        TestStage1PlasticShort,
        TestStage1PlasticLong,
        BuildPlasticTrunkBasedDevStage2,
        BuildMac,
        BuildPlasticTrunkBasedDevStage3,
        TestStage2Plastic,
        BuildServerNetCore,
        BuildClientNetCore,
        TestStage2PlasticRetry,
        UploadToAmazonS3Bucket,
        BuildRelease,
        TestStageReleasePlastic,
        TestStageReleasePlasticRetry,
        PostReleaseNotesCheckin,
        PostLoadTestCheckin,
        BuildNunitClient,
        BuildNunitServer,
        BuildCm,
        BuildPlasticGui,
        BuildGluon,
        BuildVcsTray,
        BuildWindowsClient
    }
}
