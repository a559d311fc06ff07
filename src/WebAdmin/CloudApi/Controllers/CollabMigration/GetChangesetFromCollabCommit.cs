/*
 * Maps a collab commit SHA to the changeset recorded for it in a repository. The interface method
 * runs GetChangeset inside an authenticated call for the organization with the caller's SEID.
 * GetChangeset resolves the repository by GUID and checks view permission. It then reads the
 * repository's cset.mapping.conf to get a changeset number, and fetches that changeset's info from
 * the ItemHandler service. A denied permission or an unmapped SHA comes back as a response with an
 * ApiError code, while an unknown repository throws a CmException.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;
using DatalayerFs;
using WebAdmin.CloudApi.Models.Responses;
using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.CloudApi.Controllers.CollabMigration
{
    internal class GetChangesetFromCollabCommit
        : IGetChangesetFromCollabCommit
    {
        ChangesetFromCollabCommitResponse IGetChangesetFromCollabCommit.Get(
            string organization,
            Guid repGuid,
            string collabCommitSha,
            SEID seid,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            return AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetChangeset(organization, repGuid, collabCommitSha,
                    seid, methodCall.ClientAddress));
        }

        static ChangesetFromCollabCommitResponse GetChangeset(
            string organization, Guid repGuid, string collabCommitSha,
            SEID user, string clientMachine)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            RepositoryInfo repInfo = FindRepositoryByGuid(orgId, repGuid);

            // The permission check uses the caller's SEID and client machine. A denial returns
            // before the mapping file is opened.
            if (!SecurityManager.SecurityFactory
                    .GetCheckPermission(orgId)
                    .CheckRepositoryPermission(orgId, repInfo.Id, repInfo.Owner,
                        Permissions.view, user, clientMachine))
            {
                return BuildResponseFromCmException(
                    new CmSecurityException(
                        "SECURITY_NO_PERM_FOR_REPO_OPERATION",
                        Permissions.view, repGuid));
            }

            var changesetId = GetChangesetIdFromMapping(orgId, repInfo.Id, collabCommitSha);
            // -1 covers both a missing mapping file and a SHA with no valid mapping line.
            if (changesetId == -1)
            {
                return BuildResponseFromCmException(
                    new CmException(
                        "REV_NOT_FOUND_IN_REP", collabCommitSha, repGuid));
            }

            // The server's own machine name is passed here, not the client machine used in the
            // permission check.
            ChangesetInfo changesetInfo = ServiceGarage.Get()
                .FindService<IServerItemHandler>("ItemHandler")
                .GetChangesetInfo(orgId, repInfo.Id, changesetId,
                    Constants.IMPLICIT_TRANSACTION,
                    user,
                    CmEnvironment.MachineName);

            return new ChangesetFromCollabCommitResponse
            {
                RepId = changesetInfo.RepId.Id,
                RepModuleId = changesetInfo.RepId.DeprecatedModuleId,
                ChangesetId = changesetInfo.ChangesetId,
                BranchId = changesetInfo.BranchId,
            };
        }

        static ChangesetFromCollabCommitResponse BuildResponseFromCmException(
            CmException ex)
        {
            return new ChangesetFromCollabCommitResponse
            {
                Error = new ErrorResponse.ErrorFields
                {
                    ErrorCode = "ApiError",
                    Message = ex.Message,
                }
            };
        }

        /// <summary>
        /// The mapping file sits in the repository's storage directory. If the file is absent, the
        /// commit is treated as unmapped.
        /// </summary>
        static long GetChangesetIdFromMapping(
            uint orgId, RepId repId, string collabCommitSha)
        {
            string mappingFilePath = Path.Combine(
                GetRepositoryFolder(orgId, repId),
                "cset.mapping.conf");

            if (!File.Exists(mappingFilePath))
                return -1;

            return FindLastMappingForSha(collabCommitSha, mappingFilePath);
        }

        static long FindLastMappingForSha(
            string gitRevisionSha,
            string mappingFilePath)
        {
            long changesetId = -1;

            using (var streamReader = new StreamReader(
                       new FileStream(
                           mappingFilePath, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                string line;
                while ((line = streamReader.ReadLine()) != null)
                {
                    // Only the first occurrence of the SHA in each line is examined. A line where
                    // the SHA is not found gives -1 and is skipped by the check below.
                    int gitRevisionIndex = line.IndexOf(gitRevisionSha);

                    // gitRevisionIndex can't be 0, there is always a
                    // changeset ID followed by :
                    if (gitRevisionIndex < 2)
                        continue;

                    // Need to check the preceding ':' character
                    if (line[gitRevisionIndex - 1] != ':')
                        continue;

                    // The text before the colon must parse as an int, so a line such as x:abc123
                    // is skipped. The int is widened to the long result.
                    if (!int.TryParse(
                            line.Substring(0, gitRevisionIndex - 1),
                            out int lineChangesetId))
                        continue;

                    changesetId = lineChangesetId;
                }
            }

            return changesetId;
        }

        static string GetRepositoryFolder(uint orgId, RepId repId)
        {
            // Parses the filesystem storage configuration again on every call to build the
            // repository directory path.
            FsConf conf = FsConfParser.ParseFile(
                ServerConf.Get().GetFsConfFilePath(), DefaultJetStorageDirectoryPath.Get());

            StorageFilePaths filePaths = new StorageFilePaths(
                conf.BasePath, conf.BlobsPath, conf.Prefix, conf.Suffix);

            return filePaths.GetRepositoryDirectory(orgId, repId);
        }

        /// <summary>
        /// A repository that is not found throws here instead of producing an error response.
        /// </summary>
        static RepositoryInfo FindRepositoryByGuid(uint orgId, Guid repGuid)
        {
            RepositoryInfo RepInfo =
                RepositoryQueryFactory.Get().GetRepositoryInfoByGuid(orgId, repGuid);

            if (RepInfo != null)
                return RepInfo;

            throw new CmException("REP_NOT_FOUND", repGuid);
        }
    }
}
