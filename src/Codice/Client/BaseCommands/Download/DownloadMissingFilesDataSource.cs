/*
 * Groups the files to fetch for missing data with the server and repository they come from. It
 * keeps a reference to the caller's list, not a copy.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Download
{
    public sealed class DownloadMissingFilesDataSource
    {
        internal readonly string Server;
        internal readonly RepId RepId;
        internal readonly List<DownloadFileInfo> Files;

        internal DownloadMissingFilesDataSource(
            string server,
            RepId repId,
            List<DownloadFileInfo> files)
        {
            Server = server;
            RepId = repId;
            Files = files;
        }
    }
}
