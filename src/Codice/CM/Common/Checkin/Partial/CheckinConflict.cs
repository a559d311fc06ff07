/*
 * Carries checkin conflicts: each CheckinConflict ties a mount and item id to a description,
 * action message and severity, and CheckinConflictsException reports a list of them together with
 * file conflicts.
 */
using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;
using System.Collections.Generic;

namespace Codice.CM.Common.Checkin.Partial
{
    public class CheckinConflict
    {
        public readonly MountPoint Mount;
        public readonly object ItemId;
        public string Description;
        public string ActionMessage;
        public ConflictSeverity Severity;

        public CheckinConflict(MountPoint mount, object itemId)
        {
            Mount = mount;
            ItemId = itemId;
        }
    }

    public class CheckinConflictsException : CmException
    {
        private List<CheckinConflict> mConflicts;
        private List<GluonFileConflict> mFileConflicts;

        /// <summary>
        /// The base message is a fixed key, and both conflict lists are stored as passed in.
        /// </summary>
        public CheckinConflictsException(
            List<CheckinConflict> conflicts, List<GluonFileConflict> fileConflicts) : base("GAME_UI_CHECKIN_CONFLICTS_ERROR")
        {
            mConflicts = conflicts;
            mFileConflicts = fileConflicts;
        }

        public List<CheckinConflict> Conflicts => mConflicts;
        public List<GluonFileConflict> FileConflicts => mFileConflicts;
    }
}
