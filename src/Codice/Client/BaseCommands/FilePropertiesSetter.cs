/*
 * Applies a timestamp, file-system protection and the read-only attribute to one file, using the
 * path and flags fixed at construction. SetFileTime picks the revision's UTC time, the current UTC
 * time or the file's existing write time, and returns the time the file ends up with. Time and
 * protection changes first clear the read-only attribute through MakeWritable, which does this at
 * most once per instance. SetReadOnlyAttributes never resets that flag, so after it runs a later
 * time or protection call will not clear the attribute again.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class FilePropertiesSetter
    {
        public FilePropertiesSetter(
            string filePath,
            DateTime revisionUtcTimeStamp,
            bool bSetRevDateToFile,
            bool bSupportSmbWorkspaces,
            bool bKeepWritable)
        {
            mFilePath = filePath;
            mRevisionUtcTimeStamp = revisionUtcTimeStamp;
            mbSetRevDateToFile = bSetRevDateToFile;
            mbSupportSmbWorkspaces = bSupportSmbWorkspaces;
            mbKeepWritable = bKeepWritable;
        }

        /// <summary>
        /// The revision date wins over the SMB flag when both are set. If neither is set, the file
        /// is not touched and its current last-write time is read back from disk.
        /// </summary>
        public DateTime SetFileTime()
        {
            if (mbSetRevDateToFile)
            {
                SetFileTime(mRevisionUtcTimeStamp);
                return mRevisionUtcTimeStamp;
            }

            if (mbSupportSmbWorkspaces)
            {
                // The same instant written to the file is returned, so the caller gets the exact
                // value that was stored.
                DateTime newTimeStamp = DateTime.UtcNow;
                SetFileTime(newTimeStamp);
                return newTimeStamp;
            }

            return BaseServices.GetLastWriteTimeUtc(mFilePath);
        }

        public void SetFsProtection(int fsProtection)
        {
            // When BaseServices reports that no change is needed, the method returns before
            // MakeWritable, so the read-only attribute stays as it is.
            if (!BaseServices.NeedSetItemFsProtection(fsProtection))
                return;

            MakeWritable();

            BaseServices.SetItemFSProtection(mFilePath, false, fsProtection, true);
        }

        public void SetReadOnlyAttributes()
        {
            if (mbKeepWritable)
            {
                MakeWritable();
                return;
            }

            BaseServices.SetReadOnlyAttributes(mFilePath);
        }

        /// <summary>
        /// The read-only attribute is cleared once per instance; later callers skip the disk call
        /// because mbMadeWritable is already true.
        /// </summary>
        void MakeWritable()
        {
            if (mbMadeWritable)
                return;

            BaseServices.SetNonReadOnlyAttributes(mFilePath);
            mbMadeWritable = true;
        }

        void SetFileTime(DateTime utcTime)
        {
            MakeWritable();

            // Times are kept in UTC inside this class and converted to local time only here, when
            // passed to BaseServices.SetFileTime.
            BaseServices.SetFileTime(mFilePath, utcTime.ToLocalTime());
        }

        readonly string mFilePath;
        readonly DateTime mRevisionUtcTimeStamp;
        readonly bool mbSetRevDateToFile;
        readonly bool mbSupportSmbWorkspaces;
        readonly bool mbKeepWritable;
        /// <summary>
        /// Set by MakeWritable and never reset.
        /// </summary>
        bool mbMadeWritable;
    }
}
