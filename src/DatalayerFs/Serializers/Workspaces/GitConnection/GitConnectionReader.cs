/*
 * Reads back the Git connection record that GitConnectionWriter stores: four strings followed by a
 * 16-byte GUID, read in the same order they were written. An empty file yields null.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Data;

namespace DatalayerFs.Serializers.Workspaces.GitConnection
{
    internal static class GitConnectionReader
    {
        internal static GitConnectionInfo Read(LockedStorageFile file)
        {
            long fileLength;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out fileLength);

            try
            {
                // If the reader already sits at the end of the file, no record was ever written,
                // so callers receive null rather than an exception.
                if (reader.Position >= fileLength)
                    return null;

                string repositoryUrl = reader.ReadString();
                string token = reader.ReadString();
                string branch = reader.ReadString();
                string loadedCommitSha = reader.ReadString();
                // The 16 raw bytes are the output of Guid.ToByteArray, so the GUID is rebuilt from
                // them.
                var guid = new System.Guid(reader.ReadBytes(16));

                return new GitConnectionInfo(repositoryUrl, token, branch, loadedCommitSha, guid);
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }
    }
}
