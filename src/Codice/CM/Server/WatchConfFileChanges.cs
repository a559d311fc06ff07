/*
 * Detects creation, deletion or modification of a configuration file by comparing its last write
 * time with the one seen at the previous check. Init must run first to set the path and baseline.
 * DateTime.MinValue marks the file as absent. Each Changed call moves the baseline, so each change
 * is reported once.
 */
using System;
using System.IO;

namespace Codice.CM.Server
{
    internal class WatchConfFileChanges
    {
        private DateTime mLastWriteTime;
        private string mConfFile;

        internal void Init(string path)
        {
            mLastWriteTime = DateTime.MinValue;
            mConfFile = path;

            if (!File.Exists(mConfFile))
                return;

            mLastWriteTime = File.GetLastWriteTime(mConfFile);
        }

        internal bool Changed(out string reason)
        {
            reason = string.Empty;
            DateTime lastWriteTime = mLastWriteTime;

            if (!File.Exists(mConfFile))
            {
                mLastWriteTime = DateTime.MinValue;
                reason = string.Format("{0} has been deleted", mConfFile);
                // A deletion counts as a change only if the file existed at the previous check.
                return lastWriteTime != DateTime.MinValue;
            }

            mLastWriteTime = File.GetLastWriteTime(mConfFile);

            // The file was absent before and exists now, so it counts as created.
            if (lastWriteTime == DateTime.MinValue)
            {
                reason = string.Format(
                    "{0} has been created", mConfFile);
                return true;
            }

            // The reason is set even when the method returns false.
            reason = string.Format("{0} changed", mConfFile);
            return lastWriteTime != mLastWriteTime;
        }

        internal bool Exists()
        {
            return File.Exists(mConfFile);
        }
    }
}
