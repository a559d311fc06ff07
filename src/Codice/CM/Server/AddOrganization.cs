/*
 * Adds a new organization to the server from prepared folders. AddMetadata attaches the
 * organization's data to the file-system datalayer and registers its name, Unity org ID and type
 * under the given id. AddConfiguration copies a configuration folder into that id's cloud config
 * folder. Both methods then delete their source folder, only logging a warning if that fails.
 */
using System;
using System.IO;
using System.Threading;

using Codice.CM.Server.Cloud;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server
{
    internal static class AddOrganization
    {
        internal static void AddMetadata(
            uint id,
            string organizationName,
            string sourcePath,
            string unityOrgId,
            Organizations.Type type)
        {
            var fsDatalayer = Data.Datalayer.Fs();

            // A null file-system datalayer is rejected before any state changes.
            if (fsDatalayer == null)
            {
                throw new Exception("Cannot add organizations when not using a Jet backend");
            }

            // The duplicate-name check runs before any metadata is attached.
            if (RegisterOrganization.Exists(organizationName))
            {
                throw new Exception(string.Format("The organization '{0}' already exists", organizationName));
            }

            fsDatalayer.AddOrganizationMetadata(id, sourcePath);
            RegisterOrganization.WithId(id, organizationName, unityOrgId, type);

            // Removing the source is best effort: a failure is logged and the organization stays
            // added.
            try
            {
                Directory.Delete(sourcePath, true);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Could not remove {0} after adding organization '{1}' with ID {2}: {3}",
                    sourcePath, organizationName, id, ex.Message);
            }
        }

        internal static void AddConfiguration(uint id, string sourcePath)
        {
            var destinationPath = CloudConfigFolder.GetCloudConfigFolderForOrganization(id);

            if (!Directory.Exists(sourcePath))
            {
                throw new Exception(string.Format(
                    "Source configuration directory path '{0}' does not exist.",
                    sourcePath));
            }

            // Refusing an existing destination means the rollback below only ever deletes a folder
            // this call created.
            if (Directory.Exists(destinationPath))
            {
                throw new Exception(string.Format(
                    "Destination configuration directory path '{0}' already exists",
                    destinationPath));
            }

            try
            {
                Directory.CreateDirectory(destinationPath);

                CopyDirectoryRecurse.Copy(sourcePath, destinationPath, CancellationToken.None);
            }
            catch
            {
                // Removes a partial copy, then rethrows the original exception to the caller.
                Directory.Delete(destinationPath, true);

                throw;
            }

            try
            {
                Directory.Delete(sourcePath, true);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Could not remove {0} after copying organization config with ID {1}: {2}",
                    sourcePath, id, ex.Message);
            }
        }

        /// <summary>
        /// Logger shared by both methods for non-fatal cleanup failures.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("AddOrganization");
    }
}
