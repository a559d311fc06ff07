using System;

namespace DatalayerFs
{
    /// <summary>
    /// A data file of the storage: a 2-byte version and an 8-byte content length, then the rows.
    /// Every Acquire* call is paired with its Release* call; the pointer is valid only in between.
    /// </summary>
    public unsafe interface IMemoryMappedStorageFile
    {
        string FilePath { get; }

        void Close();

        long GetLengthForTesting();

        short GetFsVersion();

        void Truncate(long newSize);

        byte* AcquireAppendPointer(long sizeToWrite, out long writeOffset);

        byte* AcquireEditPointer();

        byte* AcquireEditPointer(out long length);

        byte* AcquireReadPointer(out long length);

        void ReleaseAppendPointer(long writtenSize);

        void ReleaseEditPointer();

        void ReleaseReadPointer();
    }
}
