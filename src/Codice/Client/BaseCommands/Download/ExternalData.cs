/*
 * Locates and reads file data that is kept outside the repository in external bucket files. A
 * revision's FileData carries a serialized ExternalDataInfo, and ReadExternalData decodes it.
 * FindExternalData then looks for the bucket file in each location listed in externaldata.conf.
 * When none of those locations has it, FindExternalData asks for a location through the static
 * OnDataNeeded callback, using a RequestExternalDataPath. A path supplied that way is appended to
 * externaldata.conf once the bucket is found there, so later lookups succeed without asking, and
 * every failure to locate the data ends in a CmClientException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Download
{
    public class ExternalData
    {
        public static int ReadExternalData(
            ref PacketFileReader.FileData data,
            string outputFile,
            RequestExternalDataPath requestExternalDataPath)
        {
            // The raw packet bytes are decoded as the external-data descriptor. A null result is
            // reported as unretrievable data, and the exception then carries an empty bucket name
            // and comment.
            ExternalDataInfo externalData = ExternalDataInfo.FromByteArray(data.Data);

            if (externalData == null)
            {
                throw BuildUnableToRetrieveDataException(data.segment,
                    externalData, outputFile);
            }

            return ReadExternalData(externalData, ref data, outputFile, requestExternalDataPath);
        }

        public static int ReadExternalData(
            ExternalDataInfo externalData,
            ref PacketFileReader.FileData data,
            string fileSpec,
            RequestExternalDataPath requestExternalDataPath)
        {
            if (externalData == null)
            {
                throw BuildUnableToRetrieveDataException(data.segment, externalData, fileSpec);
            }

            string bucketFile = FindExternalData(
                data.objId, data.segment, externalData, fileSpec, requestExternalDataPath);

            if (bucketFile == null)
            {
                throw BuildUnableToRetrieveDataException(data.segment, externalData, fileSpec);
            }

            return ReadExternalDataBucket(bucketFile, externalData, ref data);
        }

        public static string FindExternalData(
            long revId, ulong segment, ExternalDataInfo external,
            string fileSpec, RequestExternalDataPath requestExternalDataPath)
        {
            // Purged data is reported with its own error before any bucket location is searched.
            if (external.IsPurgedData)
            {
                throw BuildPurgedDataException(revId, fileSpec);
            }

            string bucketFile = FindBucket(external, segment);

            if (bucketFile != null)
            {
                return bucketFile;
            }

            // With no OnDataNeeded callback registered there is no way to obtain a new location,
            // so the search ends here with the unable-to-retrieve error.
            if (OnDataNeeded == null)
            {
                throw BuildUnableToRetrieveDataException(segment, external, fileSpec);
            }

            return requestExternalDataPath.AskUserForExtenalDataPath(
                segment,
                external,
                fileSpec,
                OnDataNeeded);
        }

        public static CmClientException BuildPurgedDataException(
            long revId,
            string file)
        {
            return new CmClientException("ERROR_ARCHIVE_CANT_RETRIEVE_PURGED_DATA", file, revId);
        }

        public static CmClientException BuildUnableToRetrieveDataException(
            ulong segment,
            ExternalDataInfo external,
            string file)
        {
            // external is null when the descriptor could not be decoded, so the message then gets
            // empty strings for the bucket file name and the comment.
            string filename = external != null ? external.GetFileName(segment) : string.Empty;
            string comment = external != null ? external.Comment : string.Empty;
            return new CmClientException("ERROR_ARCHIVE_CANT_RETRIEVE_DATA", filename, comment, file);
        }

        /// <summary>
        /// Holds the asking state for every queue that shares this instance. Requests are
        /// serialized by mLock, and a volume for which no path was given is never asked for again.
        /// Once the callback returns AskAgain false, every later request fails without asking.
        /// </summary>
        public class RequestExternalDataPath
        {
            public string AskUserForExtenalDataPath(
                ulong segment, ExternalDataInfo external,
                string fileSpec, OnExternalDataNeeded onDataNeeded)
            {
                lock(mLock)
                {
                    // This search is repeated under the lock because another thread may have
                    // obtained and cataloged a path while this one waited. The catalog is reread
                    // from the config file on each search.
                    string result = FindBucket(external, segment);

                    if (result != null)
                    {
                        return result;
                    }

                    if (!mbAskAgain || mVolumesNotFound.ContainsKey(external.Volume))
                    {
                        throw BuildUnableToRetrieveDataException(segment, external, fileSpec);
                    }

                    OnExternalDataNeededResult onDataNeededResult =
                        onDataNeeded(external, fileSpec, segment);

                    mbAskAgain = onDataNeededResult.AskAgain;

                    // A null or empty answer marks the volume as not found. The ContainsKey check
                    // above keeps Add from ever meeting a duplicate key.
                    if (string.IsNullOrEmpty(onDataNeededResult.Path))
                    {
                        mVolumesNotFound.Add(external.Volume, null);
                        throw BuildUnableToRetrieveDataException(segment, external, fileSpec);
                    }

                    // Only the supplied path is searched. A path that lacks the bucket file throws
                    // without being recorded, so the same volume can be asked for again.
                    result = FindBucket(external, segment, onDataNeededResult.Path);

                    if (result == null)
                    {
                        throw BuildUnableToRetrieveDataException(segment, external, fileSpec);
                    }

                    // The path is cataloged only after the bucket file was actually found in it.
                    UpdateBucketCatalog(onDataNeededResult.Path);
                    return result;
                }
            }

            object mLock = new object();
            /// <summary>
            /// Used as a set of volume ids; the stored values are always null.
            /// </summary>
            Dictionary<Guid, object> mVolumesNotFound = new Dictionary<Guid, object>();
            bool mbAskAgain = true;
        }

        static string FindBucket(ExternalDataInfo externalData, ulong segment)
        {
            foreach (string path in GetBucketLocations())
            {
                string result = FindBucket(externalData, segment, path);

                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        static string FindBucket(ExternalDataInfo externalData, ulong segment, string path)
        {
            // Empty locations are skipped. Otherwise the bucket is the file named by GetFileName
            // for this segment, inside that directory.
            if (path == string.Empty)
            {
                return null;
            }

            string file = Path.Combine(path, externalData.GetFileName(segment));

            if (File.Exists(file))
            {
                return file;
            }

            return null;
        }

        static int ReadExternalDataBucket(
            string file,
            ExternalDataInfo externalData,
            ref PacketFileReader.FileData data)
        {
            ExternalStorageDataReader downloader = null;

            try
            {
                downloader = new ExternalStorageDataReader(file);
                // Any exception while opening or reading the bucket makes this return 1 instead of
                // propagating. Otherwise the value returned by Read is passed back, and the reader
                // is closed in either case once it was created.
                return downloader.Read(externalData.Volume, ref data);
            }
            catch (Exception)
            {
                return 1;
            }
            finally
            {
                // When done with the buckets, call the Close() method.
                if (downloader != null)
                {
                    downloader.Close();
                }
            }
        }

        static IList GetBucketLocations()
        {
            string configurationFilePath = ConfigFileLocation.GetConfigFilePath(
                EXTERNALDATA_FILE_NAME);

            return ExternalDataConfiguration.GetExternalDataLocations(configurationFilePath);
        }

        static void UpdateBucketCatalog(string path)
        {
            string filePath = ConfigFileLocation.GetConfigFilePath(
                EXTERNALDATA_FILE_NAME);

            TextWriter writer = null;
            try
            {
                // The config file is opened in append mode and the path is added as one line. An
                // IOException is only logged, so the caller still returns the bucket it found.
                writer = new StreamWriter(filePath, true);
                writer.WriteLine(path);
            }
            catch (IOException ex)
            {
                mLog.ErrorFormat("Error updating the bucket catalog {0} {1}", filePath, ex.Message);
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
            }
        }

        private static readonly ILog mLog = LogManager.GetLogger("ExternalData");
        private static string EXTERNALDATA_FILE_NAME = "externaldata.conf";
        /// <summary>
        /// Callback used to ask for a bucket location. While it is null, FindExternalData never
        /// asks and fails once the known locations are exhausted.
        /// </summary>
        public static OnExternalDataNeeded OnDataNeeded = null;
    }
}
