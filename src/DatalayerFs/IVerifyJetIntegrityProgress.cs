/*
 * Only receives faults and returns nothing to the verifier. Each callback carries the file path,
 * plus an offset where there is one, to locate the fault in either memory-mapped or locked storage
 * files.
 */
namespace DatalayerFs
{
    /// <summary>
    /// Receives each fault that VerifyJetFileIntegrity finds in the data files.
    /// </summary>
    public interface IVerifyJetIntegrityProgress
    {
        void NotifyMemoryMappedZeroedStruct(string filePath, long offset);

        void NotifyMemoryMappedFileError(string filePath, string errorMessage);

        /// <summary>
        /// Pairs the offset of a row with the string file offset that the row points to, which is
        /// missing.
        /// </summary>
        void NotifyMemoryMappedStructMissingStringOffset(
            string rowBasedFilePath, long structOffset, string stringBasedFilePath, long stringOffset);

        void NotifyLockedStorageMalformedRow(string filePath, long offset, string errorMessage);

        void NotifyLockedStorageFileError(string filePath, string errorMessage);
    }
}
