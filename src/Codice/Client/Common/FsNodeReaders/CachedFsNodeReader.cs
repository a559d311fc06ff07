/*
 * Wraps the platform default reader and memoizes each directory's child list by path, keyed with
 * the shared path comparer, so repeated requests for one directory touch the disk once per
 * instance.
 */
using System.Collections.Concurrent;

namespace Codice.Client.Common.FsNodeReaders
{
    public class CachedFsNodeReader : FsReader.IFsNodeReader
    {
        public CachedFsNodeReader()
        {
            mReader = DefaultFsNodeReader.GetDefaultReader();
        }

        public System.Collections.Generic.IReadOnlyList<FsNode> GetDirectoryChildren(string directory)
        {
            // Results, null included, are never evicted here; concurrent first calls for one key
            // may each run the factory.
            return mFsNodeByPath.GetOrAdd(directory, (key)=>
            {
                return mReader.GetDirectoryChildren(directory);
            });
        }

        readonly FsReader.IFsNodeReader mReader;

        readonly ConcurrentDictionary<string, System.Collections.Generic.IReadOnlyList<FsNode>> mFsNodeByPath =
            new ConcurrentDictionary<string, System.Collections.Generic.IReadOnlyList<FsNode>>(PathHelper.GetPathComparer());
    }
}
