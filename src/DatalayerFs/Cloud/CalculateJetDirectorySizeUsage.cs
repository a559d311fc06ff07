/*
 * Measures an organization's disk usage by summing file sizes under its storage directory.
 * CalculateForOrganization times and logs the scan and turns any exception into a null result.
 * CalculateOrganizationDbSize walks only the top-level subdirectories of the organization base
 * path and sorts them by name prefix. The repositories directory gets one total, and each live or
 * deleted repository directory gets its own entry.
 */
using System;
using System.Diagnostics;
using System.IO;

using Codice.Client.Common;
using static Codice.Client.Common.FsReader;
using Codice.Client.Common.FsNodeReaders;
using Codice.CM.Server.Usage;
using Codice.LogWrapper;

namespace DatalayerFs.Cloud
{
    internal class CalculateJetDirectorySizeUsage
    {
        internal CalculateJetDirectorySizeUsage(StorageFilePaths filePaths)
        {
            mFilePaths = filePaths;
        }

        internal OrganizationDbSize CalculateForOrganization(uint orgId)
        {
            // Environment.TickCount counts milliseconds, so the difference logged below is the
            // elapsed time of the scan.
            int nTimeStart = Environment.TickCount;
            try
            {
                OrganizationDbSize organizationUsedSpace = CalculateOrganizationDbSize(
                                                                                orgId,
                                                        mFilePaths.GetOrganizationBasePath(orgId));

                mLog.InfoFormat("Organization with ID {0} database size updated in {1} ms", orgId,
                                                Environment.TickCount - nTimeStart);

                return organizationUsedSpace;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error updating database size for organization with ID {0}. Error: {1}", orgId, ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
            }
            // Callers get null instead of an exception when the scan fails, so they must check for
            // it.
            return null;
        }

        static OrganizationDbSize CalculateOrganizationDbSize(uint orgId, string orgBasePath)
        {
            IFsNodeReader fsReader = DefaultFsNodeReader.GetDefaultReader();

            OrganizationDbSize organizationUsedSpace = new OrganizationDbSize();
            organizationUsedSpace.OrganizationId = orgId;

            foreach (FsNode child in fsReader.GetDirectoryChildren(orgBasePath))
            {
                // Plain files and unnamed entries at the top level are not counted toward any
                // total.
                if (!child.IsDir ||
                    string.IsNullOrEmpty(child.Name))
                    continue;

                string childPath = Path.Combine(orgBasePath, child.Name);

                // The three prefix checks are independent rather than else-if, so a name matching
                // more than one prefix is counted under each. This check and the rep_ check ignore
                // case, but deleted_ is matched case-sensitively.
                if (child.Name.StartsWith(REPOSITORIES_DIR_PREFIX, StringComparison.OrdinalIgnoreCase))
                {
                    // The total is assigned rather than added, so if several directories match
                    // this prefix, only the last one enumerated is kept.
                    organizationUsedSpace.RepositoriesUsedSizeInB = CalculateDirectorySize(childPath, fsReader);
                }

                if (child.Name.StartsWith(DELETED_DIR_PREFIX))
                {
                    // The deleted_ prefix is stripped before the repository id is parsed, so
                    // deleted repositories appear in RepositoryDbSizes next to live ones.
                    organizationUsedSpace.RepositoryDbSizes.Add(
                        new RepositoryDbSize {
                            RepositoryId = RepIdParser.GetRepIdFromDirName(
                                child.Name.Substring(DELETED_DIR_PREFIX.Length)),
                            UsedSizeInB = CalculateDirectorySize(childPath, fsReader)
                        });
                }

                if (child.Name.StartsWith(REPOSITORY_DIR_PREFIX, StringComparison.OrdinalIgnoreCase))
                {
                    organizationUsedSpace.RepositoryDbSizes.Add(
                        new RepositoryDbSize {
                            RepositoryId = RepIdParser.GetRepIdFromDirName(child.Name),
                            UsedSizeInB = CalculateDirectorySize(childPath, fsReader)
                        });
                }
            }

            return organizationUsedSpace;
        }

        static ulong CalculateDirectorySize(string dirPath, IFsNodeReader fsReader)
        {
            ulong directorySize = 0;

            foreach (FsNode child in fsReader.GetDirectoryChildren(dirPath))
            {
                // Files add their size, and subdirectories recurse, so the total covers the whole
                // tree below dirPath.
                if (!child.IsDir)
                {
                    directorySize += (ulong)child.Size;
                    continue;
                }

                directorySize += CalculateDirectorySize(Path.Combine(dirPath, child.Name), fsReader);
            }

            return directorySize;
        }

        readonly StorageFilePaths mFilePaths;

        const string REPOSITORIES_DIR_PREFIX = "repositories";
        const string DELETED_DIR_PREFIX = "deleted_";
        const string REPOSITORY_DIR_PREFIX = "rep_";

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
