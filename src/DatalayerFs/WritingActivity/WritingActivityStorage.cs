/*
 * Deletes an organization's writing activity files whose paths are not among those for the last
 * activityWindowSizeDays days, counting today. The caller supplies IDeleteFile to perform each
 * deletion.
 */
using System;
using System.Collections.Generic;

namespace DatalayerFs.WritingActivity
{
    public class WritingActivityStorage
    {
        public interface IDeleteFile
        {
            void Delete(string file);
        }

        /// <summary>
        /// With a window of 3 on day D, the paths for D, D-1 and D-2 are kept and all others
        /// deleted. A window of 0 or less keeps nothing, so every listed file is deleted.
        /// </summary>
        public static void DeleteOldActivityFiles(uint orgId, DateTime utcToday, int activityWindowSizeDays, IDeleteFile deleteFiles)
        {
            List<string> writingActivityFiles = Serializers.RepositoryWritingActivityStorage.GetWritingActivityFiles(orgId);
            if (writingActivityFiles.Count == 0)
            {
                return;
            }
            HashSet<string> allowedFiles = new HashSet<string>();
            for (int dayOffset = 0; dayOffset < activityWindowSizeDays; dayOffset++)
            {
                string activityFileInWindow = Serializers.RepositoryWritingActivityStorage.GetFilePath(orgId, utcToday.AddDays(-dayOffset));
                allowedFiles.Add(activityFileInWindow);
            }
            foreach (string writingActivityFile in writingActivityFiles)
            {
                if (!allowedFiles.Contains(writingActivityFile))
                {
                    deleteFiles.Delete(writingActivityFile);
                }
            }
        }
    }
}
