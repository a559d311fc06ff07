/*
 * Guards one memory-mapped storage file against inconsistent lengths. A failed length check logs
 * the error, marks the file corrupted and throws. Marking sets an in-memory flag and also creates
 * a sibling "<path>.corrupted" marker file. CheckExistCorruptedFile then makes every later open of
 * that path fail while the marker exists. Row-size checks require sizes to be whole multiples of
 * the struct size, and -1 turns them off.
 */
using System;

using Codice.LogWrapper;

using IOFile = System.IO.File;

namespace DatalayerFs
{
    internal class ValidateMemoryMappedFileIntegrity
    {
        internal ValidateMemoryMappedFileIntegrity(string filePath, int structSize)
        {
            mFilePath = filePath;
            mCorruptedFilePath = filePath + ".corrupted";
            mStructSize = structSize;
        }

        /// <summary>
        /// Reads only the in-memory flag set by SetAsCorrupted on this instance; the marker file is
        /// checked separately by CheckExistCorruptedFile.
        /// </summary>
        internal void CheckIsCorrupted()
        {
            if (!mbIsCorrupted)
                return;

            throw BuildNotValidFileContentError(mFilePath);
        }

        /// <summary>
        /// An existing .corrupted marker refuses the open even for a fresh instance on the same
        /// path, for as long as the marker stays on disk.
        /// </summary>
        internal void CheckExistCorruptedFile()
        {
            lock (mLockCorruptedFile)
            {
                if (IOFile.Exists(mCorruptedFilePath))
                    throw BuildNotValidFileContentError(mFilePath);
            }
        }

        /// <summary>
        /// A null pointer means nothing is mapped, so there is no stored length to compare.
        /// </summary>
        internal unsafe void EnsureLengthIsNotChangedInPtr(long lengthInMemory, byte* ptr)
        {
            if ((IntPtr)ptr == IntPtr.Zero)
                return;

            EnsureLengthIsNotChangedInPtr(lengthInMemory, MemoryMappedStorageFile.GetLength(ptr));
        }

        /// <summary>
        /// lengthInMemory is the stored length recorded at open, and 0 skips the check. For
        /// example, a recorded 104 with a stored 156 means the length changed while the pointer was
        /// held, so the file is marked corrupted and the call throws.
        /// </summary>
        internal void EnsureLengthIsNotChangedInPtr(long lengthInMemory, long mmfLength)
        {
            if (lengthInMemory == 0 || lengthInMemory == mmfLength)
                return;

            mLog.ErrorFormat("The length of the memory mapped file '{0}' is wrongly edited. " +
                    "The expected length is {1} and the stored length on the content is {2}. " +
                    "StackTrace: {3}",
                mFilePath, lengthInMemory, mmfLength, Environment.StackTrace);

            SetAsCorrupted();
            throw BuildNotValidFileContentError(mFilePath);
        }

        /// <summary>
        /// Both checks log before failing. First, the length minus 10 must be a whole number of
        /// rows: with structSize 52, a length of 114 passes (104 is 2*52) and 120 fails. Second,
        /// the length must not exceed totalDiskSize.
        /// </summary>
        internal void EnsureValidLengthForOpen(long lengthInMemory, long totalDiskSize)
        {
            bool bIsValid = true;

            if (!IsValidSizeForStruct(lengthInMemory - 10, mStructSize))
            {
                mLog.ErrorFormat("The length {0} of the file '{1}' is not valid.",
                    lengthInMemory, mFilePath);
                bIsValid = false;
            }

            if (lengthInMemory > totalDiskSize)
            {
                mLog.ErrorFormat("The length of the file '{0}' is not valid. " +
                        "The length {1} bytes is bigger than its size {2} bytes. The file cannot be opened.",
                    mFilePath, lengthInMemory, totalDiskSize);
                bIsValid = false;
            }

            if (bIsValid)
                return;

            SetAsCorrupted();
            throw BuildNotValidFileContentError(mFilePath);
        }

        /// <summary>
        /// Unlike the length checks, this throws without marking the file corrupted.
        /// ReleaseAppendPointer calls it before the stored length is raised.
        /// </summary>
        internal void EnsureValidWrittenSize(long writtenSize)
        {
            if (IsValidSizeForStruct(writtenSize, mStructSize))
                return;

            mLog.ErrorFormat("The size to write {0} is not valid for '{1}'. StackTrace:{2}",
                writtenSize, mFilePath, Environment.StackTrace);

            throw new Exception(string.Format(
                "The write operation cannot be done on '{0}'. Please contact support@vcs-help.example for assistance.",
                mFilePath));
        }

        /// <summary>
        /// The flag is set first, so this instance fails even if the marker cannot be created.
        /// Creation errors are logged and swallowed so the caller still throws its own error. The
        /// lock stops threads of this instance from racing between the existence check and the
        /// create.
        /// </summary>
        void SetAsCorrupted()
        {
            mbIsCorrupted = true;

            try
            {
                lock (mLockCorruptedFile)
                {
                    if (IOFile.Exists(mCorruptedFilePath))
                        return;

                    IOFile.Create(mCorruptedFilePath).Dispose();
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Corrupted file flag cannot be created. Error:{0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        static Exception BuildNotValidFileContentError(string filePath)
        {
            return new Exception(string.Format(
                "The content of '{0}' is not valid. Please contact support@vcs-help.example for assistance.",
                filePath));
        }

        static bool IsValidSizeForStruct(long writtenSize, int structSize)
        {
            // Example: with structSize 52, a size of 156 passes and 150 fails; a structSize of -1
            // accepts any size.
            return structSize == -1 || writtenSize % structSize == 0;
        }

        volatile bool mbIsCorrupted;

        readonly int mStructSize;

        readonly string mFilePath;
        readonly string mCorruptedFilePath;
        readonly object mLockCorruptedFile = new object();

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
