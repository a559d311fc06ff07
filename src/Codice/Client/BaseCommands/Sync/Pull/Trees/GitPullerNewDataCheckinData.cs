using System;

using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    /// <summary>
    /// Check-in data of a file whose content came new from git and has to be stored before the
    /// changeset is checked in. The content waits in DiskPath (a file the puller wrote); NewId is
    /// the revision id the data is stored under, set by GitDataUploader. Hash stays empty until
    /// the data is read, unless the puller already knew it (e.g. from an LFS pointer).
    /// </summary>
    [Serializable]
    public class GitPullerNewDataCheckinData : CheckinItemData
    {
        public GitPullerNewDataCheckinData() { }

        public GitPullerNewDataCheckinData(string diskPath, long size)
        {
            DiskPath = diskPath;
            Size = size;
        }

        public string DiskPath;
    }
}
