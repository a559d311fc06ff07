/*
 * In-memory tree of content to convert into Git objects. Each node has a name, a Mode, an optional
 * 40-character revision and, for directories, a child list. Blob nodes add the disk path to read
 * from and start without a revision. Xlink nodes are Link-mode entries holding a target revision
 * and URL. Reference nodes carry a known revision that TreeHasher does not rebuild, and the
 * comparator reproduces the Git tree order that TreeBuilder relies on.
 */
using System;
using System.Collections.Generic;

namespace Codice.Foreign
{
    public class TreeForeignNode
    {
        public enum Mode
        {
            Directory,
            Symlink,
            ExecutableFile,
            NonExecutableFile,
            NonExecutableGroupWritableFile,
            // Submodules (GITLINKS)
            Link
        }

        class ForeignNodeComparator : IComparer<TreeForeignNode>
        {
            public int Compare(TreeForeignNode x, TreeForeignNode y)
            {
                // Directories compare as their name plus "/". So directory "foo" against file
                // "foo.txt" compares "foo/" with "foo.txt", and because '.' is below '/', the file
                // comes first.
                string xValue = x.IsDirectory ? (x.Name + "/") : x.Name;
                string yValue = y.IsDirectory ? (y.Name + "/") : y.Name;

                // The comparison is ordinal, on UTF-16 code units, so it does not depend on
                // culture.
                return string.Compare(xValue, yValue, StringComparison.Ordinal);
            }
        }

        public string Revision { get { return mRevision; } }
        public string Name { get { return mName; } }
        public Mode Type { get { return mMode; } }
        public bool IsReference { get { return mbIsReference; } }
        public bool IsDirectory { get { return mMode == Mode.Directory; } }
        public bool IsSymlink { get { return mMode == Mode.Symlink; } }
        public bool IsExecutableFile { get { return mMode == Mode.ExecutableFile; } }
        public bool IsFile { get { return mMode == Mode.ExecutableFile || mMode == Mode.NonExecutableFile || mMode == Mode.NonExecutableGroupWritableFile; } }
        public bool IsLink { get { return mMode == Mode.Link; } }
        public int ChildrenCount { get { return mChildren != null ? mChildren.Count : 0; } }
        /// <summary>
        /// This is null, not empty, when no child was added, so callers check ChildrenCount before
        /// enumerating.
        /// </summary>
        public IEnumerable<TreeForeignNode> Children { get { return mChildren; } }

        public TreeForeignNode(string rev, string name, Mode type, bool bIsReference)
        {
            // Null is allowed for nodes whose revision is computed later. Any other value must
            // have 40 characters, though its characters are not checked.
            if (rev != null && rev.Length != 40)
                throw new Exception("the sha is not valid");

            mName = name;
            mRevision = rev;
            mbIsReference = bIsReference;
            mMode = type;
        }

        public void AddChild(TreeForeignNode child)
        {
            if (mChildren == null)
                mChildren = new List<TreeForeignNode>();

            mChildren.Add(child);
        }

        public TreeForeignNode GetChildByName(string name)
        {
            if (ChildrenCount == 0)
                return null;

            foreach (TreeForeignNode child in Children)
            {
                // Linear search with an exact, case-sensitive match; with duplicate names the
                // first one wins.
                if (child.Name == name)
                    return child;
            }

            return null;
        }

        internal void AddChildren(TreeForeignNode source)
        {
            // Takes the source's list reference rather than a copy, so both nodes then share and
            // change the same children.
            mChildren = source.mChildren;
        }

        public bool RemoveChild(TreeForeignNode child)
        {
            if (mChildren == null)
                return false;

            // Removes only the first occurrence, matched by reference equality since no Equals
            // override exists.
            return mChildren.Remove(child);
        }

        public void SortChildren()
        {
            // Throws when no child was ever added, because the list is still null.
            mChildren.Sort(new ForeignNodeComparator());
        }

        internal void UpdateRevision(string rev)
        {
            // Unlike the constructor, this does not accept null: reading Length on null throws.
            if (rev.Length != 40)
                throw new Exception("the sha is not valid");

            mRevision = rev;
        }

        List<TreeForeignNode> mChildren;

        string mName;

        bool mbIsReference;

        Mode mMode;
        string mRevision;
    }

    public class TreeForeignBlob : TreeForeignNode
    {
        public string DiskPath { get { return mDiskPath; } }

        public TreeForeignBlob(string name, Mode type, string diskPath) :
            base(null, name, type, false)
        {
            mDiskPath = diskPath;
        }

        string mDiskPath;
        
    }

    public class TreeForeignXlink : TreeForeignNode
    {
        public string TargetUrl { get { return mTargetUrl; } }

        public TreeForeignXlink(
            string targetRevision,
            string name,
            string targetUrl) :
            base(targetRevision, name, Mode.Link, false)
        {
            mTargetUrl = targetUrl;
        }

        internal void UpdateTargetUrl(string url)
        {
            mTargetUrl = url;
        }

        string mTargetUrl;
    }
}
