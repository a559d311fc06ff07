using System.Collections.Generic;

using DatalayerFs.Serializers.Names;

namespace DatalayerFs.Serializers.Workspaces.UvcsConnection
{
    /// <summary>
    /// The names of a workspace tree names file by their offsets. Names seen through CheckName
    /// and not yet in the file are collected, so they can be appended once and registered with
    /// their new offsets. A null name is kept as the empty string.
    /// </summary>
    internal class NamesCache
    {
        internal NamesCache(NamesData existingNames)
        {
            mOffsets = new Dictionary<string, long>(existingNames.Names.Count);

            // A name stored twice keeps its first offset.
            for (int i = 0; i < existingNames.Names.Count; i++)
                mOffsets.TryAdd(existingNames.Names[i], existingNames.Offsets[i]);
        }

        internal void CheckName(string name)
        {
            name = name ?? string.Empty;

            if (mOffsets.ContainsKey(name))
                return;

            if (mMissingNamesSet.Add(name))
                mMissingNames.Add(name);
        }

        /// <summary>
        /// Each missing name once, in the order first seen.
        /// </summary>
        internal List<string> GetMissingNames()
        {
            return new List<string>(mMissingNames);
        }

        internal void RegisterWrittenNames(List<string> names, List<long> offsets)
        {
            for (int i = 0; i < names.Count; i++)
            {
                mOffsets[names[i]] = offsets[i];
                mMissingNamesSet.Remove(names[i]);
            }

            mMissingNames.RemoveAll(name => !mMissingNamesSet.Contains(name));
        }

        /// <summary>
        /// Throws KeyNotFoundException for a name that is neither in the file nor registered.
        /// </summary>
        internal long GetOffset(string name)
        {
            return mOffsets[name ?? string.Empty];
        }

        readonly Dictionary<string, long> mOffsets;
        readonly HashSet<string> mMissingNamesSet = new HashSet<string>();
        readonly List<string> mMissingNames = new List<string>();
    }
}
