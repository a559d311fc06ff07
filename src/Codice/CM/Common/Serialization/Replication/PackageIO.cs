/*
 * Moves a replication package between a local file and a remote IReplicationHandler in chunks of
 * up to 512 KB, each addressed by a transaction id and a byte offset. Download keeps requesting
 * chunks until the handler returns null, appending each one to the file. Upload reads the file in
 * order and sends each chunk at its offset. The downloader and the uploader each work out, per
 * instance, whether the remote side supports the 64-bit offset calls: they try the Big variant
 * first and remember the result for all later calls.
 */
using System;
using System.IO;

using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization.Replication
{
    public class PackageIO
    {
        static class MethodSupportedCheck
        {
            /// <summary>
            /// A not-supported error is recognised only by its message text, so a different wording
            /// makes it propagate instead of triggering the fallback.
            /// </summary>
            internal static bool IsNotSupportedMethodError(Exception ex)
            {
                return ex.Message.StartsWith("The method ") &&
                    ex.Message.EndsWith(" is not supported.");
            }
        }

        class PackageFileDownloader
        {
            internal PackageFileDownloader(IReplicationHandler replicationHandler)
            {
                mReplicationHandler = replicationHandler;
            }

            /// <summary>
            /// Each instance probes the remote side once. When the type is Unknown, the 64-bit call
            /// is tried first; if the remote side reports that the method is not supported, the
            /// 32-bit call is used instead. The call context is cloned before the attempt and
            /// restored before the retry, so the retry runs with the context as it was before the
            /// failed call.
            /// </summary>
            internal byte[] GetPackage(Guid trId, long offset, int size)
            {
                switch (mRemoteMethodType)
                {
                    case RemoteMethodType.Int32Offset:
                        return mReplicationHandler.GetPackage(trId, (int)offset, size);
                    case RemoteMethodType.Int64Offset:
                        return mReplicationHandler.GetBigPackage(trId, offset, size);
                    case RemoteMethodType.Unknown:
                        CmCallContext result = CmCallContext.Current.Clone();
                        try
                        {
                            byte[] res = mReplicationHandler.GetBigPackage(trId, offset, size);
                            mRemoteMethodType = RemoteMethodType.Int64Offset;
                            return res;
                        }
                        catch (Exception ex)
                        {
                            if (!MethodSupportedCheck.IsNotSupportedMethodError(ex))
                                throw;

                            mRemoteMethodType = RemoteMethodType.Int32Offset;
                            CmCallContext.Current.Set(result);
                            return mReplicationHandler.GetPackage(trId, (int)offset, size);
                        }
                    default:
                        throw new NotImplementedException("GetPackage unknown method type");
                }
            }

            readonly IReplicationHandler mReplicationHandler;

            /// <summary>
            /// Starts as Unknown and is set by the first call that either succeeds or gets a
            /// not-supported error. Any other failure leaves it Unknown, so the next call probes
            /// again.
            /// </summary>
            RemoteMethodType mRemoteMethodType = RemoteMethodType.Unknown;
        }

        class PackageFileUploader
        {
            internal PackageFileUploader(IReplicationHandler replicationHandler)
            {
                mReplicationHandler = replicationHandler;
            }

            /// <summary>
            /// Uses the same one-time probe and fallback as PackageFileDownloader.GetPackage, but
            /// for sending chunks.
            /// </summary>
            internal void SendPackage(Guid trId, long offset, byte[] data)
            {
                switch (mRemoteMethodType)
                {
                    case RemoteMethodType.Int32Offset:
                        mReplicationHandler.SendPackage(trId, (int)offset, data);
                        return;
                    case RemoteMethodType.Int64Offset:
                        mReplicationHandler.SendBigPackage(trId, offset, data);
                        return;
                    case RemoteMethodType.Unknown:
                        CmCallContext result = CmCallContext.Current.Clone();
                        try
                        {
                            mReplicationHandler.SendBigPackage(trId, offset, data);
                            mRemoteMethodType = RemoteMethodType.Int64Offset;
                        }
                        catch (Exception ex)
                        {
                            if (!MethodSupportedCheck.IsNotSupportedMethodError(ex))
                                throw;

                            mRemoteMethodType = RemoteMethodType.Int32Offset;
                            CmCallContext.Current.Set(result);
                            mReplicationHandler.SendPackage(trId, (int)offset, data);
                        }

                        return;
                    default:
                        throw new NotImplementedException("GetPackage unknown method type");
                }
            }

            readonly IReplicationHandler mReplicationHandler;

            RemoteMethodType mRemoteMethodType = RemoteMethodType.Unknown;
        }

        public delegate void DownloadPackageProgressDelegate(
            long downloadedBytes, long totalBytes);

        public delegate void UploadPackageProgressDelegate(
            long uploadedBytes, long totalBytes);

        enum RemoteMethodType
        {
            Int32Offset,
            Int64Offset,
            Unknown
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file. Each request asks for 512 KB, and the loop
        /// stops only when the handler returns null.
        /// </summary>
        public static string DownloadRemotePackage(
            Guid trId, IReplicationHandler repHandler,
            string fileName, DownloadPackageProgressDelegate progressDelegate)
        {
            FileStream output = null;

            try
            {
                output = new FileStream(fileName, FileMode.Create);

                byte[] remoteData;
                long downloadedBytes = 0;
                int downloadBytes = DOWNLOAD_BUFFER_SIZE_512KB;

                PackageFileDownloader downloader =
                    new PackageFileDownloader(repHandler);

                // Asks for 1 byte at offset 0. The reply is taken as a total size only when it is
                // exactly 8 bytes, read as an Int64; otherwise the total is -1 and progress
                // reports an unknown total. This first call also settles the downloader's method
                // type before the loop starts.
                long totalSize = TryToGetTotal(trId, downloader);

                // The offset grows by each chunk's actual length, so chunks shorter than requested
                // still keep the offsets in sequence.
                while ((remoteData = downloader.GetPackage(trId, downloadedBytes, downloadBytes)) != null)
                {
                    output.Write(remoteData, 0, remoteData.Length);
                    downloadedBytes += remoteData.Length;

                    if (progressDelegate != null)
                        progressDelegate(downloadedBytes, totalSize);
                }

                mLog.DebugFormat(
                    "Downloaded replication package with {0} bytes in {1}",
                    downloadedBytes, fileName);

                return fileName;
            }
            finally
            {
                if (output != null)
                    output.Close();
            }
        }

        static long TryToGetTotal(
            Guid trId, PackageFileDownloader packageDownloader)
        {
            byte[] sizeBuffer = packageDownloader.GetPackage(trId, 0, 1);
            if (sizeBuffer.Length != BINARY_LEN_64BITS)
                return -1;

            using (MemoryStream ms = new MemoryStream(sizeBuffer))
            {
                PlasticBinaryReader reader = new PlasticBinaryReader(ms);
                return reader.ReadInt64();
            }
        }

        /// <summary>
        /// A fileSize of -1 means the whole file. A smaller size uploads only that leading part of
        /// the file, and a larger size throws. The finally block always reports full progress and
        /// honours bDeleteAfterUpload, even when the upload failed.
        /// </summary>
        public static void UploadRemotePackage(
            Guid trId, IReplicationHandler repHandler,
            string packageFile, long fileSize,
            bool bDeleteAfterUpload,
            UploadPackageProgressDelegate progressDelegate)
        {
            FileStream inputFile = null;

            try
            {
                inputFile = new FileStream(packageFile, FileMode.Open, FileAccess.Read);

                if (fileSize == -1)
                    fileSize = inputFile.Length;

                if (fileSize > inputFile.Length)
                    throw new CmException("REPLICATION_DATA_CORRUPTED", "Metadata cannot be bigger than data");

                mLog.DebugFormat("Going to upload replication package with {0} bytes from {1}",
                    fileSize, packageFile);

                long uploadedBytes = 0;

                // For example, 1,200,000 bytes are sent as chunks of 524,288, 524,288 and then
                // 151,424, after which uploadSize is 0 and the loop ends. A fileSize of 0 sends
                // nothing.
                int uploadSize = fileSize > DOWNLOAD_BUFFER_SIZE_512KB ? DOWNLOAD_BUFFER_SIZE_512KB : (int) fileSize;

                byte[] uploadBuffer = new byte[uploadSize];

                PackageFileUploader uploader = new PackageFileUploader(repHandler);

                while (uploadSize > 0)
                {
                    int readBytes = inputFile.Read(uploadBuffer, 0, uploadSize);
                    // A read of 0 bytes means the file ended before fileSize bytes were sent.
                    if (readBytes == 0)
                        throw new CmException(
                            "REPLICATION_DATA_EOF");

                    uploader.SendPackage(trId, uploadedBytes, uploadBuffer);

                    uploadedBytes += uploadBuffer.Length;

                    long leftBytes = fileSize - uploadedBytes;
                    uploadSize = leftBytes > DOWNLOAD_BUFFER_SIZE_512KB ? DOWNLOAD_BUFFER_SIZE_512KB : (int)leftBytes;

                    // The whole buffer array is sent each time, so a new, smaller buffer is needed
                    // only for the final partial chunk.
                    if (uploadSize > 0 && uploadBuffer.Length != uploadSize)
                        uploadBuffer = new byte[uploadSize];

                    if (progressDelegate != null)
                        progressDelegate(uploadedBytes, fileSize);
                }

            }
            finally
            {
                if (inputFile != null)
                    inputFile.Close();

                if (progressDelegate != null)
                    progressDelegate(fileSize, fileSize);

                try
                {
                    if (bDeleteAfterUpload && File.Exists(packageFile))
                        File.Delete(packageFile);
                }
                catch
                {
                    mLog.WarnFormat("Error deleting the merge metadata {0} package after uploading", packageFile);
                }
            }
        }

        const int DOWNLOAD_BUFFER_SIZE_512KB = 512 * 1024;
        /// <summary>
        /// The byte length an 8-byte Int64 total must have for TryToGetTotal to accept the reply.
        /// </summary>
        const int BINARY_LEN_64BITS = 8;

        static readonly ILog mLog = LogManager.GetLogger("PackageIO");
    }
}
