/*
 * Replaces the whole Git connection file with one record. The record holds repository URL, token,
 * branch, loaded commit SHA and access GUID, in the exact order GitConnectionReader reads them.
 * Any exception rolls the reset back and is rethrown.
 */
using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers.Workspaces.GitConnection
{
    internal static class GitConnectionWriter
    {
        internal static void Write(
            string repositoryUrl,
            string token,
            string branch,
            string loadedCommitSha,
            System.Guid accessId,
            LockedStorageFile file)
        {
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForReset();

            try
            {
                writer.WriteString(repositoryUrl);
                // A null token is stored as an empty string, so a later read returns an empty
                // token rather than null.
                writer.WriteString(token ?? string.Empty);
                writer.WriteString(branch);
                writer.WriteString(loadedCommitSha);
                writer.WriteBytes(accessId.ToByteArray());

                // The record becomes visible only here, after every field has been written.
                file.CommitForReset(writer, false);
            }
            catch
            {
                file.RollbackForReset(writer);
                throw;
            }
        }
    }
}
