/*
 * Moves every non-essential entry out of the metadata folders of project-type repositories into a
 * backup tree, across all organizations. The command argument is the backup root. Each
 * repository's folder is looked up first at its live path and then at its deleted-repository path,
 * and everything except a fixed set of preserved names is moved under the backup root. Failures on
 * one repository are logged and skipped, while failures while listing organizations or
 * repositories abort the command with result 1.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.Cloud;
using DatalayerFs;
using Codice.LogWrapper;
using System.Linq;

namespace Codice.CM.Server.Shell
{
    internal static class DeleteUnusedJetFilesForProjectTypeRepositories
    {
        internal static void Delete(
            Codice.CM.Server.WatchDog.ProcessChannel.Line line,
            Codice.CM.Server.WatchDog.ProcessChannel channel)
        {
            var printer = new Codice.CM.Server.Shell.ProcessChannelPrinter(
                line.Id, line.Command, channel);

            string backupBasePath = line.ExtraInfo?.Trim();
            // A missing or whitespace-only argument is rejected before any organization is read.
            if (string.IsNullOrEmpty(backupBasePath))
            {
                printer.Print("Command needs an absolute path as argument to backup content");
                printer.WriteCommandResult(1);
                return;
            }
            try
            {
                var organizations = Organizations.GetIfConfigured();
                if (organizations == null)
                {
                    printer.Print("Organizations are not supported by this server");
                    printer.WriteCommandResult(1);
                    return;
                }

                DatalayerFs.StorageFilePaths filePaths = Codice.CM.Data.Datalayer.Fs().GetStorageFilePaths();
                List<uint> organizationsIds = organizations.GetAllOrganizationIds();
                int projectsDeleted = 0;
                for (int i = 0; i < organizationsIds.Count; i++)
                {
                    uint organizationId = organizationsIds[i];
                    List<RepId> repositoryIds = Codice.CM.Data.Datalayer.Fs().GetAllRepositoryIds(
                        organizationId, RepositoryType.Project);
                    foreach (RepId repId in repositoryIds)
                    {
                        string projectMetadataPath = filePaths.GetRepositoryBaseMetadataPath(
                            organizationId, repId);

                        // A repository found at neither its live nor its deleted metadata path is
                        // only logged as a warning and then skipped.
                        if (!Directory.Exists(projectMetadataPath))
                        {
                            string deletedProjectMetadataPath =
                                filePaths.GetDeletedRepositoryBaseMetadataPath(
                                    organizationId, repId);

                            if (!Directory.Exists(deletedProjectMetadataPath))
                            {
                                mLog.WarnFormat(
                                    "Cannot find jet project folder {0}",
                                    projectMetadataPath);
                                continue;
                            }
                            projectMetadataPath = deletedProjectMetadataPath;
                        }

                        // Only repositories that actually had entries moved count toward
                        // projectsDeleted. A folder holding only preserved entries, or one whose
                        // move failed, does not count.
                        if (SafeDeleteUnusedProjectFiles(
                            organizationId, repId, projectMetadataPath, backupBasePath))
                        {
                            projectsDeleted++;
                        }

                        // Progress is printed whenever the count sits at a multiple of 1000.
                        // Because i is the zero-based index of the current organization, the
                        // figure reads as the number of organizations finished before it.
                        if (projectsDeleted != 0 && projectsDeleted % 1000 == 0)
                        {
                            printer.Print(
                                string.Format("Cleaned {0} projects ({1}/{2} orgs) ...",
                                    projectsDeleted, i, organizationsIds.Count));
                        }
                    }
                }

                printer.Print(
                    $"OK. Cleaned {projectsDeleted} projects.");
                printer.WriteCommandResult(0);
            }
            catch (Exception ex)
            {
                printer.Print("Error: " + ex.Message);
                printer.WriteCommandResult(1);
            }
        }

        /// <summary>
        /// Wraps the move so that an exception for one repository is logged with its stack trace
        /// and reported as false, letting the outer loops go on with the next repository.
        /// </summary>
        static bool SafeDeleteUnusedProjectFiles(
            uint orgId,
            RepId repId,
            string jetProjectPath,
            string backupBasePath)
        {
            try
            {
                return DeleteUnusedProjectFiles(
                    orgId, repId, jetProjectPath, backupBasePath);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Cannot clean project folder {0}. Error: {1}{2}{3}",
                    jetProjectPath,
                    ex.Message,
                    System.Environment.NewLine,
                    ex.StackTrace);
                return false;
            }
        }

        static bool DeleteUnusedProjectFiles(
            uint orgId,
            RepId repId,
            string jetProjectPath,
            string backupBasePath)
        {
            // The backup target is backup root / organization folder name / repository id, which
            // keeps each repository's moved entries in a folder of its own.
            string orgFolder = Path.Combine(backupBasePath,
                DatalayerFs.Cloud.OrganizationFolder.Get(orgId), repId.ToString());

            bool moved = false;
            foreach (string sourcePath in Directory.EnumerateFileSystemEntries(jetProjectPath))
            {
                string entryName = Path.GetFileName(sourcePath);
                if (ENTRIES_TO_PRESERVE.Contains(entryName))
                {
                    continue;
                }

                // The target folder is created only when the first entry needs moving, so
                // repositories with nothing to move leave no empty backup folder.
                if (!Directory.Exists(orgFolder))
                {
                    Directory.CreateDirectory(orgFolder);
                }

                moved = true;
                string destPath = Path.Combine(orgFolder, entryName);
                // File.Exists separates files from folders, because each needs its own move call.
                // Both calls throw if the destination already exists, for example on a rerun, and
                // entries already moved stay in the backup.
                if (File.Exists(sourcePath))
                {
                    File.Move(sourcePath, destPath);
                }
                else
                {
                    Directory.Move(sourcePath, destPath);
                }
            }
            return moved;
        }

        /// <summary>
        /// These names are matched exactly and case-sensitively against each entry's file name, and
        /// matching entries stay in the metadata folder.
        /// </summary>
        static List<string> ENTRIES_TO_PRESERVE =
            new List<string> {
                "acl.id",
                "info.dat",
                "object.id",
                "repository.dat",
                "security"
            };

        static readonly ILog mLog =
            LogManager.GetLogger("DeleteUnusedJetFilesForProjectTypeRepositories");
    }
}
