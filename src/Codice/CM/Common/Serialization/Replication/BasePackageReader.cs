/*
 * Opens a replication package file and reads its header in a fixed order: a version string, the
 * replication source info, a metadata size, and then an index of 16 Int64 stream offsets, one for
 * each object kind. Later reads seek to one of those offsets and read a count followed by that
 * many records. Revision reading returns RevisionInfo objects and gathers the child items of
 * directory revisions into a separate list. The base ReadChildItem only skips child bytes and
 * returns null, so that list stays empty unless a derived class overrides it. Close releases the
 * file, and DisposePackage also deletes it.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Replication;
using Codice.LogWrapper;
using BChildItemSer = Codice.CM.Common.Serialization.Replication.BaseChildItemSerializer;

namespace Codice.CM.Common.Serialization.Replication
{
    public class BasePackageReader
    {
        public delegate object DeserializeObject(
            PlasticBinaryReader reader);

        protected static readonly ILog logSer = LogManager.GetLogger("Serialization");

        /// <summary>
        /// The order of reads here must match the writer's layout, and the stream is left just past
        /// the index. A CmException, such as an unsupported version from AssertValidVersion, passes
        /// through unchanged. Any other error becomes REPLICATION_DATA_CORRUPTED carrying the
        /// original message.
        /// </summary>
        public BasePackageReader(string fileName)
        {
            try
            {
                mFileName = fileName;
                mFile = new FileStream(fileName, FileMode.Open);
                mReader = new PlasticBinaryReader(mFile);

                string version = mReader.ReadString();
                PackageConst.AssertValidVersion(version);
                mPackageVersion = PackageConst.GetVersionNumber(version);

                mRepSource = ReplicationSourceInfoSerializer.DeserializeReplicationInfo(mReader);

                mPackageMetadataSize = ReadCount();

                ReadIndex();
            }
            catch (CmException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                throw new CmException("REPLICATION_DATA_CORRUPTED", ex.Message);
            }
        }

        public uint GetPackageMetadataSize()
        {
            return mPackageMetadataSize;
        }

        /// <summary>
        /// If mFile is already null, the method returns at once, so a second call does nothing.
        /// Setting mFile to null is what marks the reader as closed.
        /// </summary>
        public void Close()
        {
            if (mFile == null)
                return;

            mReader.Close();

            if (mFile != null)
            {
                mFile.Close();
                mFile = null;
            }
        }

        /// <summary>
        /// Closes the reader and then deletes the package file. Any error from either step is
        /// logged as a warning and is not thrown.
        /// </summary>
        public void DisposePackage()
        {
            try
            {
                Close();

                if (File.Exists(mFileName))
                    File.Delete(mFileName);
            }
            catch
            {
                logSer.WarnFormat("The replication package {0} could not be deleted.", mFileName);
            }
        }

        public ReplicationOperationInfo GetSource()
        {
            return mRepSource;
        }

        /// <summary>
        /// Reads a count and that many revisions from the current stream position, so the caller
        /// must have positioned the stream first. The child items collected for directories are
        /// dropped here.
        /// </summary>
        public IList GetRevisions()
        {
            IList children;
            return ReadRevInfosAndChildren(out children);
        }

        /// <summary>
        /// Every error in the loop is rethrown as REPLICATION_DATA_CORRUPTED, so callers see one
        /// error code for any malformed revision section.
        /// </summary>
        protected IList ReadRevInfosAndChildren(out IList children)
        {
            children = new List<ChildItem>();
            try
            {
                uint cnt = ReadCount();
                List<RevisionInfo> result = new List<RevisionInfo>();
                for (uint i = 0; i < cnt; i++)
                {
                    result.Add(ReadRevInfoAndChildren(children));
                }

                return result;
            }
            catch (System.Exception ex)
            {
                throw new CmException("REPLICATION_DATA_CORRUPTED", ex.Message);
            }
        }

        /// <summary>
        /// Stamps each revision with the package's repository id. Only directory revisions are
        /// followed by a child count and child entries in the stream. Each non-null child is linked
        /// to its directory through DirectoryRevisionId.
        /// </summary>
        protected RevisionInfo ReadRevInfoAndChildren(IList children)
        {
            // Version 0 packages hold hashes as strings and later versions in binary form, so
            // the hash option has to follow the package version.
            RevisionInfo result = mSerMgr.DeserializeRevisionInfo(
                false, mPackageVersion < 1 ?
                SerializeHashInfo.Options.None :
                SerializeHashInfo.Options.UseBinary,
                mReader);

            result.RepId = mRepSource.RepId;

            if (result.Type != EnumRevisionType.enDirectory)
                return result;

            uint childrenCnt = ReadCount();
            for (uint i = 0; i < childrenCnt; i++)
            {
                ChildItem item = ReadChildItem(mReader);
                if (item == null)
                    continue;
                item.DirectoryRevisionId = result.Id;
                children.Add(item);
            }

            return result;
        }

        /// <summary>
        /// Overrides must still consume exactly one child entry, or every later read in the section
        /// goes out of step.
        /// </summary>
        protected virtual ChildItem ReadChildItem(
            PlasticBinaryReader reader)
        {
            mChildSer.ReadChild(reader);
            return null;
        }

        /// <summary>
        /// A stored offset of 0 means the section was not written, and the method then returns 0
        /// without reading. Errors get the index name appended to the message.
        /// </summary>
        public uint ReadCount(ObjectIndex index)
        {
            try
            {
                if (!SetStreamPosition(index))
                    return 0;

                return ReadCount();
            }
            catch (System.Exception ex)
            {
                throw new CmException(
                    "REPLICATION_DATA_CORRUPTED", ex.Message + ". ReadCount error: " + index.ToString());
            }
        }

        /// <summary>
        /// The file stores bare offsets with no keys, so these 16 reads must stay in the writer's
        /// order. Reordering them would assign each offset to the wrong section.
        /// </summary>
        void ReadIndex()
        {
            ReadIndexEntry(ObjectIndex.TreeNodes);
            ReadIndexEntry(ObjectIndex.Branches);
            ReadIndexEntry(ObjectIndex.Items);
            ReadIndexEntry(ObjectIndex.Labels);
            ReadIndexEntry(ObjectIndex.Links);
            ReadIndexEntry(ObjectIndex.LinkReals);
            ReadIndexEntry(ObjectIndex.RevisionMerges);
            ReadIndexEntry(ObjectIndex.Changesets);
            ReadIndexEntry(ObjectIndex.MoveReals);
            ReadIndexEntry(ObjectIndex.Attributes);
            ReadIndexEntry(ObjectIndex.AttributeReals);
            ReadIndexEntry(ObjectIndex.ReviewComments);
            ReadIndexEntry(ObjectIndex.Reviews);
            ReadIndexEntry(ObjectIndex.ACLs);
            ReadIndexEntry(ObjectIndex.SEIDs);
            ReadIndexEntry(ObjectIndex.ReplicatedObjects);
        }

        void ReadIndexEntry(ObjectIndex entry)
        {
            mIndex.Add(entry, mReader.ReadInt64());
        }

        protected uint ReadCount()
        {
            return mReader.ReadUInt32();
        }

        protected bool SetStreamPosition(ObjectIndex index)
        {
            long position = (long)mIndex[index];
            // Offsets are absolute file positions, and 0 is kept to mean an absent section; a real
            // section always lies after the header, so it never starts at 0.
            if (position == 0)
                return false;

            mFile.Position = position;
            return true;
        }

        /// <summary>
        /// Maps each ObjectIndex to the boxed Int64 offset read from the header. The constructor
        /// fills it once.
        /// </summary>
        protected Hashtable mIndex = new Hashtable();

        protected PlasticBinaryReader mReader;
        protected ReplicationOperationInfo mRepSource;

        uint mPackageMetadataSize = 0;

        int mPackageVersion;
        public int PackageVersion { get { return mPackageVersion; } }

        string mFileName;
        FileStream mFile;

        SerializedObjectManager mSerMgr = new SerializedObjectManager(null, false, false);
        BChildItemSer mChildSer = new BChildItemSer();
    }
}
