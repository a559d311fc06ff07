/*
 * Tracks which mount points were confirmed and which after-checkin triggers failed for each mount,
 * and merges those failures into one CmAfterTriggerException. The public Add methods fill the two
 * dictionaries, and the internal queries read them.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Checkin.Partial
{
    public class ConfirmedMounts
    {
        //////////////////////////////////////////
        //       public
        //////////////////////////////////////////

        public void Add(MountPointId mountId)
        {
            // Only the key matters, and the value is always null. Dictionary.Add throws
            // ArgumentException if the same mount is confirmed twice.
            mMounts.Add(mountId, null);
        }

        public void AddAfterCheckinTriggerError(MountPoint mount, Exception ex)
        {
            // Each mount can hold only one trigger error; adding a second one for the same mount
            // throws ArgumentException.
            mFailedTriggers.Add(mount, ex);
        }

        //////////////////////////////////////////
        //       internal
        //////////////////////////////////////////
        internal bool IsConfirmed(MountPointId mountId)
        {
            return mMounts.ContainsKey(mountId);
        }

        internal bool HasFailedAfterCheckinTriggers()
        {
            return mFailedTriggers.Count > 0;
        }

        internal CmAfterTriggerException GetAfterCheckinTriggerError()
        {
            // Each failed mount adds one line of the form "repspec: message".
            string triggersErrorMessage = string.Empty;
            foreach (KeyValuePair<MountPoint, Exception> failedTrigger in mFailedTriggers)
            {
                triggersErrorMessage += string.Format("{0}: {1}{2}",
                    failedTrigger.Key.RepSpec, failedTrigger.Value.Message, Environment.NewLine);
            }

            // This cuts the trailing newline. It requires at least one failed trigger, as reported
            // by HasFailedAfterCheckinTriggers: with none, the length passed to Substring is
            // negative and it throws.
            triggersErrorMessage = triggersErrorMessage.Substring(
                0, triggersErrorMessage.Length - Environment.NewLine.Length);

            return new CmAfterTriggerException("TRIGGER_ERROR_MSG", triggersErrorMessage);
        }

        //////////////////////////////////////////
        //       private
        //////////////////////////////////////////

        Dictionary<MountPointId, object> mMounts = new Dictionary<MountPointId, object>();
        Dictionary<MountPoint, Exception> mFailedTriggers = new Dictionary<MountPoint, Exception>();
    }
}
