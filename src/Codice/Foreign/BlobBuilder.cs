/*
 * Turns a file on disk into a Git blob and returns its id. Files under 2 MiB are written in one
 * step through the memory builder, and larger files are streamed in chunks through the disk
 * builder. A missing input file gives the empty blob and a logged warning rather than an error.
 * Every build call reuses the same 4 MiB buffer, including the pointer-text blobs written for
 * large-file storage entries.
 */
using System.IO;

using Codice.LogWrapper;
using LibGit2Sharp;

namespace Codice.Foreign
{
    public class BlobBuilder
    {
        /// <summary>
        /// Constructs a blob builder
        /// </summary>
        public BlobBuilder(
            MemoryObjectBuilder memoryObjBuilder,
            DiskObjectBuilder diskObjBuilder)
        {
            mMemoryBuilder = memoryObjBuilder;
            mDiskBuilder = diskObjBuilder;
        }
        
        public ObjectId BuildForTesting(string inputPath)
        {
            return Build(inputPath, string.Empty);
        }

        /// <summary>
        /// The name is used only in the warning message, and an empty name is logged as a
        /// placeholder. Example: a 1,000-byte file goes to WriteSmallBlob and a 3,000,000-byte file
        /// goes to WriteLargeBlob.
        /// </summary>
        internal ObjectId Build(string inputPath, string name)
        {
            if (!File.Exists(inputPath))
            {
                if (string.IsNullOrEmpty(name))
                    name = "unknown_name";
                
                ObjectId emtpyBlobSha = BuildEmptyBlob(); 
                mLog.WarnFormat("The blob with name '{0}' couldn't be downloaded. It will be added as an empty blob with sha {1}", name, emtpyBlobSha.Sha);
                
                return emtpyBlobSha;
            }

            using (FileStream inputStream = new FileStream(inputPath, FileMode.Open, FileAccess.Read))
            {
                if (inputStream.Length < MAX_BLOB_BUFFER_SIZE)
                    return WriteSmallBlob(inputStream);

                return WriteLargeBlob(inputStream);
            }
        }

        /// <summary>
        /// Writes three newline-terminated lines (the spec version, the sha256 oid and the size) as
        /// a blob. The text is encoded into the shared buffer, and only its first length bytes are
        /// hashed.
        /// </summary>
        internal ObjectId BuildLfsBlob(string oid, long size)
        {
            // The blob content is related to the proposal made here:
            // https://github.com/github/git-lfs/blob/master/docs/spec.md#the-pointer
            var sb = new System.Text.StringBuilder();
            sb.Append("version https://git-lfs.github.com/spec/v1\n");
            sb.AppendFormat("oid sha256:{0}\n", oid);
            sb.AppendFormat("size {0}\n", size);

            string content = sb.ToString();
            int length = System.Text.Encoding.UTF8.GetBytes(
                sb.ToString(), 0, content.Length, mBuffer, 0);

            return mMemoryBuilder.WriteObject(
                GitObjectType.Blob, mBuffer, length);
        }

        internal ObjectId BuildEmptyBlob()
        {
            return mMemoryBuilder.WriteObject(
                GitObjectType.Blob, new byte[0], 0);
        }

        ObjectId WriteSmallBlob(FileStream stream)
        {
            // The cast to int cannot overflow, because only files shorter than
            // MAX_BLOB_BUFFER_SIZE reach this method, which also guarantees they fit in mBuffer.
            int fileLength = (int)stream.Length;

            stream.Read(mBuffer, 0, fileLength);

            return mMemoryBuilder.WriteObject(
                GitObjectType.Blob, mBuffer, fileLength);
        }

        ObjectId WriteLargeBlob(FileStream inputStream)
        {
            // Initialize and Finish bracket the whole write, and Finish sits in finally so it runs
            // even when reading or writing throws. The header declares the full length up front,
            // so the chunks that follow must add up to exactly that size.
            mDiskBuilder.Initialize();

            try
            {
                mDiskBuilder.WriteHeader(
                    GitObjectType.Blob, inputStream.Length);

                int readBytes;
                while ((readBytes = inputStream.Read(mBuffer, 0, mBuffer.Length)) != 0)
                {
                    mDiskBuilder.WriteData(mBuffer, readBytes);
                }

                return mDiskBuilder.WriteObject();
            }
            finally
            {
                mDiskBuilder.Finish();
            }
        }

        const int BLOB_BUFFER_SMALL_SIZE = 4194304;
        /// <summary>
        /// The 2 MiB small-file threshold is half the buffer size. A file of exactly this length
        /// takes the disk path.
        /// </summary>
        const long MAX_BLOB_BUFFER_SIZE = 2097152;

        readonly byte[] mBuffer = new byte[BLOB_BUFFER_SMALL_SIZE];
        MemoryObjectBuilder mMemoryBuilder;
        DiskObjectBuilder mDiskBuilder;

        static ILog mLog = LogManager.GetLogger("Git");
    }
}
