/*
 * Runs the backup admin command for one repository. It refuses Cloud servers and resolves the
 * repository name to its info within the organization. It then enters, reports or leaves backup
 * mode by repository id, returning the status text or an empty string.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.ReadOnly;
using Codice.LogWrapper;


namespace Codice.CM.Server.AdminCommands
{
    public static class BackupModeCommand
    {
        public static string Execute(uint orgId, string action, string repositoryName)
        {
            if (ServerConf.Get().IsCloud2())
                throw new Exception("Command not valid for Cloud servers.");

            // The lookup is by name within orgId. A missing repository raises an exception here,
            // before the action is checked, so an unknown action on an unknown repository reports
            // the repository.
            RepositoryInfo repInfo = RepositoryQueryFactory.Get()
                .GetRepositoryInfoByName(orgId, repositoryName);

            if (repInfo == null)
                throw new Exception(
                    string.Format("The repository {0} was not found.", repositoryName));

            switch (action)
            {
                case EnterAction:
                    BackupMode.Enter(orgId, repInfo.Id, mDataProvider, mGetRunningInstances);
                    return String.Empty;
                case StatusAction:
                    return BackupMode.Status(orgId, repInfo.Id);
                case LeaveAction:
                    BackupMode.Leave(orgId, repInfo.Id);
                    return String.Empty;
                default:
                    throw new Exception(
                        string.Format("Action '{0}' is not valid for backup command.", action));
            }
        }

        const string EnterAction = "enter";
        const string StatusAction = "status";
        const string LeaveAction = "leave";

        /// <summary>
        /// Both providers are created once and shared by every Enter call.
        /// </summary>
        static readonly BackupMode.IGetActiveCalls mDataProvider = new GetActiveCalls();
        static readonly WaitForSingleRunningInstance.IGetRunningInstances mGetRunningInstances
            = new GetRunningInstances();
    }
}
