/*
 * Stores directory children in a temporary file and reads them back by directory revision.
 * WriteChildren groups a batch by directory revision and appends one record per revision: a child
 * count followed by the serialized children. It notes where each record starts in mOffsets.
 * LoadChildren seeks to a noted offset and deserializes, and LoadAllChildren walks a whole tree
 * through it. Writes and reads share one stream position, so all WriteChildren calls must come
 * before the first load; Close ends the cache and deletes the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Server.Serialization;
using Codice.Utils;

namespace Codice.CM.Server.Replication.Cloud
{
    internal class ChildrenItemsDiskCache
    {
        /// <summary>
        /// The constructor is private, so Build is the only way to get an instance, and the backing
        /// file is already open when it returns.
        /// </summary>
        internal static ChildrenItemsDiskCache Build()
        {
            ChildrenItemsDiskCache cache = new ChildrenItemsDiskCache();

            cache.Initialize();

            return cache;
        }

        ChildrenItemsDiskCache()
        {
        }

        /// <summary>
        /// Grouping first keeps each revision's children together on disk. A directory revision may
        /// appear in only one call, since a second record for it would make mOffsets.Add throw.
        /// </summary>
        internal void WriteChildren(IList packageChildren)
        {
            Dictionary<long, List<ChildItem>> childrenForRevMap = new Dictionary<long, List<ChildItem>>();

            foreach (ChildItem child in packageChildren)
            {
                List<ChildItem> children;

                if (!childrenForRevMap.TryGetValue(child.DirectoryRevisionId, out children))
                {
                    children = new List<ChildItem>();
                    childrenForRevMap[child.DirectoryRevisionId] = children;
                }

                children.Add(child);
            }

            foreach (long revId in childrenForRevMap.Keys)
            {
                // A record starts at the current stream position, which is the end of what has
                // been written so far.
                mOffsets.Add(revId, mStream.Position);

                List<ChildItem> children = childrenForRevMap[revId];

                mWriter.WriteInt32(children.Count);

                foreach (ChildItem child in children)
                {
                    mSerializer.WriteChild(mWriter, child);
                }
            }
        }

        internal List<ChildItem> LoadChildren(long revId)
        {
            List<ChildItem> result = new List<ChildItem>();

            long offset;

            // An unknown revision, such as a directory whose children were never written, yields
            // an empty list rather than failing.
            if (!mOffsets.TryGetValue(revId, out offset))
                return result;

            mStream.Position = offset;

            int numChildren = mReader.ReadInt32();

            for (int i = 0; i < numChildren; i++)
            {
                ChildItem child = mSerializer.ReadChildAsChildItem(mReader);
                child.DirectoryRevisionId = revId; // inverse operation happens on WriteChildren

                result.Add(child);
            }

            return result;
        }

        internal List<ChildItem> LoadChildren(List<RevisionInfo> revs)
        {
            List<ChildItem> result = new List<ChildItem>();
            foreach (RevisionInfo revInfo in revs)
            {
                result.AddRange(LoadChildren(revInfo.Id));
            }
            return result;
        }

        /// <summary>
        /// Breadth-first walk: each directory child's FileRevisionId is loaded as the next parent,
        /// so the result holds every descendant of rootRevId but not the root itself. For example,
        /// root R with file F and directory D, where D holds G, gives [F, D, G].
        /// </summary>
        internal List<ChildItem> LoadAllChildren(long rootRevId)
        {
            List<ChildItem> result = new List<ChildItem>();

            Queue<long> parentRevQueue = new Queue<long>();
            parentRevQueue.Enqueue(rootRevId);

            while (parentRevQueue.Count > 0)
            {
                long parentRevId = parentRevQueue.Dequeue();

                List<ChildItem> children = LoadChildren(parentRevId);

                result.AddRange(children);

                foreach (ChildItem child in children)
                {
                    if (child.IsDirectory)
                        parentRevQueue.Enqueue(child.FileRevisionId);
                }
            }

            return result;
        }

        /// <summary>
        /// The reader and writer are closed before the stream they wrap. The file is then removed,
        /// so the cache can't be used after this call.
        /// </summary>
        internal void Close()
        {
            mReader.Close();
            mWriter.Close();
            mStream.Close();
            if (File.Exists(mFilePath))
                File.Delete(mFilePath);
        }

        void Initialize()
        {
            // A new GUID name for each instance keeps caches in the same temp folder apart;
            // CreateNew throws if the file already exists.
            mFilePath = Path.Combine(TempPath.GetTempPath(), Guid.NewGuid().ToString());
            mStream = new FileStream(mFilePath, FileMode.CreateNew);
            mWriter = new PlasticBinaryWriter(mStream);
            mReader = new PlasticBinaryReader(mStream);
        }

        PlasticBinaryWriter mWriter;
        PlasticBinaryReader mReader;
        FileStream mStream;
        string mFilePath;

        /// <summary>
        /// Maps a directory revision id to the byte offset of its record in the file.
        /// </summary>
        Dictionary<long, long> mOffsets = new Dictionary<long, long>();
        ChildItemSerializer mSerializer = new ChildItemSerializer();
    }
}
