/*
 * Implements ScheduleStorage's emptiness check by opening the given path as a locked file through
 * StorageFiles and delegating to ScheduleFile.IsEmpty.
 */
namespace DatalayerFs.Backup.Scheduler.Storage
{
    internal class CheckEmptyScheduleFile : ScheduleStorage.ICheckEmptyScheduleFile
    {
        internal CheckEmptyScheduleFile(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        bool ScheduleStorage.ICheckEmptyScheduleFile.IsEmpty(string scheduleFile)
        {
            return ScheduleFile.IsEmpty(mStorageFiles.GetBackupScheduleFile(scheduleFile));
        }

        readonly StorageFiles mStorageFiles;
    }
}
