using Codice.CM.Common;

namespace PlasticGui.WorkspaceWindow.Merge.MultiFile
{
    /// <summary>
    /// Writes the content of a revision to a temporary file, so the multi-file merge can parse
    /// it. The server reads it from its database; a client, from its server.
    /// </summary>
    public interface IGetRevisionContent
    {
        void WriteToTemporaryFile(RevisionInfo revInfo, string tmpFile);
    }
}
