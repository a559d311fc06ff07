/*
 * String fragments for blob key paths: a backup folder segment, plus repository and organization
 * id prefixes.
 */
namespace DatalayerFs.Cloud;

internal class BlobKeyConstants
{
    internal const string BACKUP = "/backup/";
    internal const string REPOSITORIES = "repositories";
    internal const string REP_ID_PREFIX = "rep_";
    internal const string REP_ID_PREFIX_WITHOUT_UNDERSCORE = "rep";
    internal const string ORG_ID_PREFIX = "org_";
}
