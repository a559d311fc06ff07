/*
 * Maps an administrator's action word onto the server's read-only mode, entering it, reporting its
 * status or leaving it. Enter is handed the two providers that the class creates once and keeps.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.ReadOnly;
using Codice.LogWrapper;


namespace Codice.CM.Server.AdminCommands
{
    public static class ReadonlyCommand
    {
        /// <summary>
        /// Server-wide counterpart of the backup command, with no organization or repository.
        /// Action words must match exactly, case included, and anything else throws CmException.
        /// </summary>
        public static string Execute(string action)
        {
            switch (action)
            {
                case EnterAction:
                    // Only entering takes the active-call and running-instance providers. Status
                    // and leave need no arguments.
                    ServerReadOnlyMode.Enter(mDataProvider, mGetRunningInstances);
                    return String.Empty;
                case StatusAction:
                    // Only status returns text of its own. Enter and leave answer with an empty
                    // string.
                    return ServerReadOnlyMode.Status();
                case LeaveAction:
                    ServerReadOnlyMode.Leave();
                    return String.Empty;
                default:
                    throw new CmException("ADMIN_CMD_READONLY_INVALID_ACTION", action);
            }
        }

        const string EnterAction = "enter";
        const string StatusAction = "status";
        const string LeaveAction = "leave";

        /// <summary>
        /// Static readonly, so one instance of each provider is reused by every enter request.
        /// </summary>
        static readonly ServerReadOnlyMode.IGetActiveCalls mDataProvider = new GetActiveCalls();
        static readonly WaitForSingleRunningInstance.IGetRunningInstances mGetRunningInstances
            = new GetRunningInstances();
    }
}
