/*
 * Stores new file data in a repository's blob store through a three-stage pipeline on thread-pool
 * threads. Readers turn each checkin entry into object data, compressors compress it, and a single
 * storer groups the results into blocks before saving. UploaderQueues link the stages, and each
 * stage has a RunningThreadsBarrier that WaitForUploadFinish waits on in order, so a queue is
 * marked finished only after every thread feeding it has exited. A shared UploadingSizeLimit is
 * passed to readers and compressors, and the storer returns bytes to it after each block. The
 * first error from any stage cancels every queue and is rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Data;
using Codice.Client.BaseCommands.Sync.Pull.Trees;
using Codice.GitRepo.Data;
using Codice.GitRepo.Data.Upload;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    class FileUploader
    {
        /// <summary>
        /// The order matters: the threads start before data is queued, and WaitForUploadFinish must
        /// return before CheckForError reads the error. With 1 reader and 1 compressor, each stage
        /// runs on one thread.
        /// </summary>
        internal static void UploadData(
            RepositoryInfo repInfo,
            HashAlgorithmType hashAlgorithmType,
            IList<GitPullerNewDataCheckinData> newData)
        {
            FileUploader uploader = new FileUploader(
                repInfo.Id, hashAlgorithmType, MAX_UPLOADING_SIZE_MB_BYTES);

            uploader.InitializeThreads(1, 1);
            uploader.UploadData(newData);
            uploader.WaitForUploadFinish();
            uploader.CheckForError();
        }

        /// <summary>
        /// Counts below 1 are raised to 1 so every queue has a consumer. Each barrier is sized to
        /// its thread count before those threads start, so the AddFinishedThread calls match it.
        /// </summary>
        void InitializeThreads(int numReaders, int numCompressors)
        {
            if (numReaders < MIN_NUM_READERS)
                numReaders = MIN_NUM_READERS;

            if (numCompressors < MIN_NUM_COMPRESSORS)
                numCompressors = MIN_NUM_COMPRESSORS;

            mReadersBarrier = new RunningThreadsBarrier(numReaders);
            for (int i = 0; i < numReaders; i++)
                ThreadPool.QueueUserWorkItem(ReaderThread);

            mCompressorsBarrier = new RunningThreadsBarrier(numCompressors);
            for (int i = 0; i < numCompressors; i++)
                ThreadPool.QueueUserWorkItem(CompressorThread);

            mStorerThreadsBarrier = new RunningThreadsBarrier(NUM_STORERS);
            ThreadPool.QueueUserWorkItem(StorerThread);
        }

        void UploadData(IList<GitPullerNewDataCheckinData> newData)
        {
            foreach (GitPullerNewDataCheckinData checkinData in newData)
                mPendingToRead.Enqueue(checkinData);
        }

        /// <summary>
        /// Ends the pipeline stage by stage. Marking mPendingToCompress finished before the readers
        /// exit could let compressors stop while readers still enqueue.
        /// </summary>
        void WaitForUploadFinish()
        {
            mPendingToRead.SetFinished();
            mReadersBarrier.WaitForThreadsFinish();

            mPendingToCompress.SetFinished();
            mCompressorsBarrier.WaitForThreadsFinish();

            mPendingToStore.SetFinished();
            mStorerThreadsBarrier.WaitForThreadsFinish();
        }

        void CheckForError()
        {
            Exception error = mError.GetException();
            if (error == null)
                return;

            throw error;
        }

        /// <summary>
        /// A null from Dequeue ends the thread. The finally block reports to the barrier on every
        /// exit path, including errors, which WaitForUploadFinish depends on.
        /// </summary>
        void ReaderThread(object state)
        {
            mThreadInitializer.InitThread();

            try
            {
                while (true)
                {
                    GitPullerNewDataCheckinData newData = mPendingToRead.Dequeue();
                    if (newData == null)
                        return;

                    Reader.ReadData(newData, mHashAlgorithmType, mPendingToCompress, mSizeLimit);
                }
            }
            catch(Exception ex)
            {
                HandleError(ex);
                return;
            }
            finally
            {
                mReadersBarrier.AddFinishedThread();

                mThreadInitializer.CleanThread();
            }
        }

        void CompressorThread(object state)
        {
            mThreadInitializer.InitThread();

            try
            {
                while (true)
                {
                    ObjectData objectData = mPendingToCompress.Dequeue();
                    if (objectData == null)
                        return;

                    // Compress returns nothing, and the same objectData is passed on, so its
                    // result travels on that object.
                    Compressor.Compress(objectData, mSizeLimit);

                    mPendingToStore.Enqueue(objectData);
                }
            }
            catch(Exception ex)
            {
                HandleError(ex);
                return;
            }
            finally
            {
                mCompressorsBarrier.AddFinishedThread();

                mThreadInitializer.CleanThread();
            }
        }

        /// <summary>
        /// Batches objects until adding the next one would pass STORE_BLOCK_SIZE, saves the batch
        /// and starts a new batch with that object. For example, with the 4,194,304-byte limit,
        /// objects of 3 MB and then 2 MB are saved in two separate batches.
        /// </summary>
        void StorerThread(object state)
        {
            mThreadInitializer.InitThread();

            try
            {
                int currentBlockSize = 0;
                List<ObjectData> dataToSave = new List<ObjectData>();

                while (true)
                {
                    ObjectData objectData = mPendingToStore.Dequeue();

                    if (objectData == null)
                    {
                        // The last, partly filled batch is saved when Dequeue returns null.
                        DataStorer.SaveFilesData(mOrgId, mRepId, dataToSave);
                        return;
                    }

                    if ((objectData.DataLen + currentBlockSize) > STORE_BLOCK_SIZE)
                    {
                        DataStorer.SaveFilesData(mOrgId, mRepId, dataToSave);

                        // Returns the saved block's bytes to the shared size limit.
                        mSizeLimit.RemoveSize(currentBlockSize);

                        currentBlockSize = 0;
                        dataToSave.Clear();
                    }

                    dataToSave.Add(objectData);
                    currentBlockSize += objectData.DataLen;
                }
            }
            catch(Exception ex)
            {
                HandleError(ex);
                return;
            }
            finally
            {
                mStorerThreadsBarrier.AddFinishedThread();

                mThreadInitializer.CleanThread();
            }
        }

        /// <summary>
        /// Keeps only the first exception, cancels all three queues so every stage stops taking
        /// work, and disables the size limit.
        /// </summary>
        void HandleError(Exception ex)
        {
            mError.SetFirstException(ex);
            mPendingToRead.Cancel();
            mPendingToCompress.Cancel();
            mPendingToStore.Cancel();

            mSizeLimit.Disable();
        }

        /// <summary>
        /// These queues link reader to compressor to storer. Each instance is built for a single
        /// UploadData call, so they are used for one run only.
        /// </summary>
        UploaderQueue<GitPullerNewDataCheckinData> mPendingToRead =
            new UploaderQueue<GitPullerNewDataCheckinData>();
        UploaderQueue<ObjectData> mPendingToCompress =
            new UploaderQueue<ObjectData>();
        UploaderQueue<ObjectData> mPendingToStore =
            new UploaderQueue<ObjectData>();

        RunningThreadsBarrier mReadersBarrier;
        RunningThreadsBarrier mCompressorsBarrier;
        RunningThreadsBarrier mStorerThreadsBarrier;

        ThreadSafeException mError = new ThreadSafeException();

        readonly ThreadInitializer mThreadInitializer = new ThreadInitializer();

        UploadingSizeLimit mSizeLimit;

        static class DataStorer
        {
            internal static void SaveFilesData(
                uint orgId, RepId repId, List<ObjectData> data)
            {
                IBlobStore blobStore = DataStoreFactory.GetBlobStore();
                blobStore.SaveFilesData(orgId, repId, data);
            }
        }

        readonly uint mOrgId;
        readonly RepId mRepId;
        readonly HashAlgorithmType mHashAlgorithmType;

        const int NUM_STORERS = 1;
        const int MIN_NUM_READERS = 1;
        const int MIN_NUM_COMPRESSORS = 1;

        // this value is defined in cmdsrv org_1_databaseconf.conf-Sample
        // uploadTransfer.max_upload_block_size
        const int STORE_BLOCK_SIZE = 4194304;

        // force to use at least 8 MB, in case the memory available is quite low
        // recommended value is x4 the maximum package size. We are using by default
        // the 4 MB defined in cmdsrv org_1_databaseconf.conf-Sample: uploadTransfer.max_upload_block_size
        const int MIN_UPLOADING_SIZE = 8388608; // 8 MB
        /// <summary>
        /// UploadData passes this as maxUploadingSize; the constructor raises anything below
        /// MIN_UPLOADING_SIZE to 8 MB.
        /// </summary>
        const int MAX_UPLOADING_SIZE_MB_BYTES = 52428800; // 50 MB

        /// <summary>
        /// The organization id is read from CmCallContext.Current, so the uploader has to be built
        /// on a thread that has a call context with an organization.
        /// </summary>
        FileUploader(RepId repId, HashAlgorithmType hashAlgorithmType, int maxUploadingSize)
        {
            mOrgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                CmCallContext.Current.GetOrganization());
            mRepId = repId;
            mHashAlgorithmType = hashAlgorithmType;

            if (maxUploadingSize < MIN_UPLOADING_SIZE)
                maxUploadingSize = MIN_UPLOADING_SIZE;

            mSizeLimit = new UploadingSizeLimit(maxUploadingSize);
        }
    }
}
