/*
 * Streams one Git object into a temporary file, hashing the uncompressed header and data with
 * SHA-1 as they are written, then moves the file into the objects folder under its id. Calls must
 * run in this order: Initialize, WriteHeader, WriteData as often as needed, then WriteObject, or
 * Finish to stop early. The stream adapter decides which of the parts get compressed.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

using LibGit2Sharp;

namespace Codice.Foreign
{
    public class DiskObjectBuilder
    {
        public DiskObjectBuilder(IObjectBuilderStreamAdapter adapter, string outputFolder)
        {
            mStreamAdapter = adapter;
            mOutputFolder = outputFolder;
        }

        internal void Initialize()
        {
            // Each object gets a fresh GUID file name. WriteHeader opens it with CreateNew, so it
            // fails if that path already exists.
            mTmpPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            mShaProvider.Initialize();
        }

        /// <summary>
        /// The total length must be known before any data is written, because it is part of the
        /// hashed header.
        /// </summary>
        internal void WriteHeader(GitObjectType type, long length)
        {
            Stream stream = new FileStream(mTmpPath, FileMode.CreateNew);
            stream = mStreamAdapter.PrepareStreamForHeader(stream);

            GitObjectWriter.WriteHeader(type, length, stream, mShaProvider);
            mDeflaterStream = mStreamAdapter.PrepareStreamForData(stream);
        }

        internal void WriteData(byte[] buffer, int length)
        {
            GitObjectWriter.WriteData(buffer, length, mDeflaterStream, mShaProvider);
        }

        internal void Finish()
        {
            if (mDeflaterStream != null)
                mDeflaterStream.Close();
        }

        internal ObjectId WriteObject()
        {
            // Finalizes the hash over every byte passed to WriteHeader and WriteData since
            // Initialize.
            mShaProvider.TransformFinalBlock(new byte[0], 0, 0);
            ObjectId oid = new ObjectId(mShaProvider.Hash);

            // Closing flushes the compressed tail and releases the temporary file before it is
            // moved or deleted.
            mDeflaterStream.Close();

            if (!GitObjectWriter.TryGetFinalOutputPath(
                oid.Sha,
                mOutputFolder,
                out string output_path))
            {
                // False means an object file with this id already exists, so the temporary copy is
                // discarded and the existing file is kept.
                File.Delete(mTmpPath);
                return oid;
            }

            File.Move(mTmpPath, output_path);
            return oid;
        }

        string mTmpPath;
        DeflaterOutputStream mDeflaterStream;

        SHA1CryptoServiceProvider mShaProvider = new SHA1CryptoServiceProvider();
        IObjectBuilderStreamAdapter mStreamAdapter;
        string mOutputFolder;
    }
}
