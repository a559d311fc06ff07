/*
 * Keeps a single 32-bit version number in a fixed file under the storage root, written and read
 * with BinaryWriter and BinaryReader so both use the same four-byte layout.
 */
using System.IO;

namespace DatalayerFs.Upgrades
{
    internal static class JetVersion
    {
        private const string VERSION_FILE_NAME = @"version.dat";

        internal static int Read(StorageFilePaths filePaths)
        {
            var fileStorageVersionPath = filePaths.GetFixedRootFilePath(VERSION_FILE_NAME);
            if (!File.Exists(fileStorageVersionPath))
            {
                // A missing file reads as -1, so callers get a value instead of an exception.
                return -1;
            }

            using (var fileStream = new FileStream(fileStorageVersionPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var binaryReader = new BinaryReader(fileStream))
            {
                // Only the first four bytes are read; a shorter file makes ReadInt32 throw
                // EndOfStreamException.
                return binaryReader.ReadInt32();
            }
        }

        internal static void Write(StorageFilePaths filePaths, int version)
        {
            var fileStorageVersionPath = filePaths.GetFixedRootFilePath(VERSION_FILE_NAME);
            // OpenOrCreate does not truncate, so only the first four bytes of an existing file are
            // overwritten; FileShare.None keeps readers out until the writer is disposed.
            using (var fileStream = new FileStream(fileStorageVersionPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
            using (var binaryWriter = new BinaryWriter(fileStream))
            {
                binaryWriter.Write(version);
            }
        }

        internal static bool Exists(StorageFilePaths filePaths)
        {
            return File.Exists(filePaths.GetFixedRootFilePath(VERSION_FILE_NAME));
        }
    }
}
