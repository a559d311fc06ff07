/*
 * Looks up a repository's name through the server's repository handler. On any exception it logs a
 * warning with the message and stack trace and falls back to the RepId's string form.
 */
using System;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Download
{
    internal static class GetRepositoryName
    {
        internal static string TryGet(string server, RepId repId)
        {
            try
            {
                return CmConnection.Get().GetRepositoryHandler(
                    server).GetRepositoryInfo(repId).Name;
            }
            catch (Exception ex)
            {
                ILog logger = LogManager.GetLogger("FileDownloader");
                logger.WarnFormat(
                    "Could not get repository name for RepId '{0}' from server '{1}'. Error:{2}{3}{4}",
                    repId, server, ex.Message, Environment.NewLine, ex.StackTrace);
                return repId.ToString();
            }
        }
    }
}
