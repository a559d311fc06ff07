/*
 * Builds a whole Git object in a reused 3 MB in-memory buffer. The header and data are hashed as
 * they are written, the adapter's chosen compression is applied, and the result is written to the
 * objects folder unless an object with that id already exists. The caller passes the complete
 * content in a single call.
 */
using System.IO;
using System.Security.Cryptography;

using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

using LibGit2Sharp;

namespace Codice.Foreign
{
    public class MemoryObjectBuilder
    {
        internal const int MAX_OBJECT_SIZE = 2 * 1024 * 1024;

        public MemoryObjectBuilder(IObjectBuilderStreamAdapter adapter, string outputFolder)
        {
            mStreamAdapter = adapter;
            mOutputFolder = outputFolder;
        }

        internal ObjectId WriteObject(GitObjectType type, byte[] buffer, int length)
        {
            // Resets the SHA-1 state so each call hashes a single object.
            mShaProvider.Initialize();

            // A MemoryStream over a fixed array cannot grow, so output past 3 MB throws.
            Stream stream = new MemoryStream(mBuffer);

            try
            {
                stream = mStreamAdapter.PrepareStreamForHeader(stream);
                GitObjectWriter.WriteHeader(type, length, stream, mShaProvider);

                DeflaterOutputStream deflaterStream
                    = mStreamAdapter.PrepareStreamForData(stream);

                GitObjectWriter.WriteData(buffer, length, deflaterStream, mShaProvider);

                mShaProvider.TransformFinalBlock(new byte[0], 0, 0);
                ObjectId oid = new ObjectId(mShaProvider.Hash);

                // Finish flushes the compressed tail without closing, so stream.Position still
                // gives the total number of bytes written.
                deflaterStream.Finish();

                WriteObjectInDisk(oid.Sha, stream.Position, mOutputFolder);
                return oid;
            }
            finally
            {
                stream.Close();
            }
        }

        void WriteObjectInDisk(string sha, long length, string outputFolder)
        {
            if (!GitObjectWriter.TryGetFinalOutputPath(
                sha,
                mOutputFolder,
                out string output_path))
            {
                return;
            }

            using (FileStream fileStream = new FileStream(output_path, FileMode.CreateNew))
            {
                // Only the first length bytes of the shared buffer belong to this object.
                fileStream.Write(mBuffer, 0, (int)length);
            }
        }

        /// <summary>
        /// The hash state and buffer are shared across calls, so one instance must not be used by
        /// two threads at once.
        /// </summary>
        readonly SHA1CryptoServiceProvider mShaProvider = new SHA1CryptoServiceProvider();
        readonly byte[] mBuffer = new byte[3 * 1024 * 1024];

        IObjectBuilderStreamAdapter mStreamAdapter;
        string mOutputFolder;
    }
}
