/*
 * Produces localized error text for files that can't be downloaded, whether the file isn't on the
 * source or a replication source is missing, unavailable or can't resolve GUIDs. Two methods
 * return a finished message. The other two return only the localized format, so their callers fill
 * it in. Each format gets the path as {0}, the requested revision as {1}, the repository name as
 * {2} and the server's display form as {3}.
 */
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Download
{
    internal static class DownloadMissingFileErrorMessageBuilder
    {
        /// <summary>
        /// Both builders fill their own format through GetError.
        /// </summary>
        internal static string GetNotFoundOnSourceError(
            string server, string repName, long requestedRevId, string path)
        {
            return GetError(
                server, repName, requestedRevId, path,
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.DownloadMissingFileNotFoundOnSource));
        }

        internal static string GetNoReplicationSourceError(
            string server, string repName, long requestedRevId, string path)
        {
            return GetError(
                server, repName, requestedRevId, path,
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.DownloadMissingFileWithoutReplicationSource));
        }

        internal static string GetReplicationSourceNotAvailableErrorMessageFormat()
        {
            return BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.DownloadMissingFileReplicationSourceNotAvailable);
        }

        internal static string GetReplicationSourceGuidsResolutionNotSupportedErrorMessageFormat()
        {
            return BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.DownloadMissingFileReplicationSourceGuidsResolutionMethodNotAvailable);
        }

        /// <summary>
        /// The argument order sets the meaning of placeholders {0} to {3} in every localized format
        /// passed here. Reordering it would swap values in all messages.
        /// </summary>
        internal static string GetError(
            string server, string repName, long requestedRevId, string path, string errorFormat)
        {
            return string.Format(
                errorFormat,
                path,
                requestedRevId,
                repName,
                ResolveServer.ToDisplayString(server));
        }
    }
}
