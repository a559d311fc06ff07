/*
 * Coordinates resets between server instances through a shared timestamp file, compared against
 * this instance's own last reset time.
 */
using System;

namespace Codice.CM.Server
{
    public class MultiInstanceResetControlFile
    {
        public MultiInstanceResetControlFile(string filePath)
        {
            mControlTimestamp = new FileTimestamp(filePath);
        }

        /// <summary>
        /// True when the file holds a time later than this instance's last reset, such as one
        /// written by another instance.
        /// </summary>
        public bool IsResetNeeded()
        {
            return mResetTime < mControlTimestamp.Read();
        }

        /// <summary>
        /// The file gets the same time as the local field, so IsResetNeeded stays false for this
        /// instance after its own notification.
        /// </summary>
        public void NotifyReset()
        {
            mResetTime = DateTime.UtcNow;
            mControlTimestamp.Write(mResetTime);
        }

        public void UpdateLocalResetTime()
        {
            mResetTime = DateTime.UtcNow;
        }
        
        public DateTime GetLocalResetTime()
        {
            return mResetTime;
        }
        
        /// <summary>
        /// Starts at construction time, so only file writes made later than that trigger a reset.
        /// </summary>
        DateTime mResetTime = DateTime.UtcNow;
        readonly FileTimestamp mControlTimestamp;
    }
}
