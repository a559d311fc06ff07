/*
 * Persists repository objects such as attributes and their realizations, changesets, branches,
 * labels, links, moves, reviews and their comments and reviewers, triggers, replication data,
 * upload records and blob references into per-repository storage files. Most methods follow one
 * path. They register writing activity, draw an object id from the sequences when the caller did
 * not supply one, and turn owner SEIDs into numeric ids through the SeidStore. Names, titles and
 * comments go to side files first, because the rows store the offsets those writes return. Then
 * the row is either appended to an explicit transaction's files or written straight to the
 * repository files. The injected caches for ACL ids, blob indexes, child items and trees are
 * shared with the rest of the data layer, and each write updates, patches or clears the cache it
 * affects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;
using DatalayerFs.Caches;
using DatalayerFs.DataQueries;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;
using DatalayerFs.Transactions;
using DatalayerFs.WritingActivity;

namespace DatalayerFs
{
    /// <summary>
    /// Implements IDataStore explicitly, so its members are reachable only through the interface.
    /// The CreateReviewComment method calls CreateCodeReviewComment through an IDataStore cast for
    /// this reason.
    /// </summary>
    internal class DataStore : IDataStore
    {
        /// <summary>
        /// Keeps the injected collaborators and builds its own SeidStore from the same sequences,
        /// storage files, SEID cache, activator and creation lock. SEIDs created here therefore
        /// land in the same files and cache that mSeidCache reads in RemoveReviewUser and
        /// UpdateReviewUser. registerWritingActivity may be null; RegisterWritingActivity checks
        /// for that.
        /// </summary>
        internal DataStore(
            ISequences sequences,
            StorageFiles storageFiles,
            ExplicitTransactions transactions,
            SeidCache seidCache,
            SeidActivator seidActivator,
            AclIdCache aclIdCache,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            BlobIndexCache blobIndexCache,
            TreeCache treeCache,
            ILockPerOrganization seidCreationLock,
            GetWorkspaceGitLfsRevisionsCache getWorkspaceGitLfsRevisionsCache,
            GetWorkspaceUvcsBlobMappingCache getWorkspaceUvcsBlobMappingCache,
            IDeleteChangesetFileBlobs deleteChangesetFileBlobs,
            RegisterWritingActivity registerWritingActivity,
            GetBlobReferenceCache getBlobReferenceCache)
        {
            mSequences = sequences;
            mStorageFiles = storageFiles;
            mTransactions = transactions;
            mSeidCache = seidCache;
            // This is the only field built here rather than injected. Every GetOrCreateSeid call
            // in the class goes through it.
            mSeidStore = new SeidStore(sequences, storageFiles, seidCache, seidActivator, seidCreationLock);
            mAclIdCache = aclIdCache;
            mItemNameCache = itemNameCache;
            mChildItemIndexCache = childItemIndexCache;
            mRevisionIndexCache = revisionIndexCache;
            mBlobIndexCache = blobIndexCache;
            mTreeCache = treeCache;
            mGetWorkspaceGitLfsRevisionsCache = getWorkspaceGitLfsRevisionsCache;
            mGetWorkspaceUvcsBlobMappingCache = getWorkspaceUvcsBlobMappingCache;
            mDeleteChangesetFileBlobs = deleteChangesetFileBlobs;
            mRegisterWritingActivity = registerWritingActivity;
            mGetBlobReferenceCache = getBlobReferenceCache;
        }

        /// <summary>
        /// Creates an attribute definition. It fills an AttributeInfo with defaults for the
        /// sentinel inputs, stores its name and comment, and writes the row either into the
        /// transaction or into the attributes file. The filled AttributeInfo is returned on both
        /// paths.
        /// </summary>
        AttributeInfo IDataStore.CreateAttribute(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long id,
            string name,
            string comment,
            ulong utcTimeTicks,
            System.Guid guid,
            long aclId,
            Codice.CM.Common.SEID owner,
            long replicationLogId,
            System.Guid trId)
        {
            // Registers activity before any file is touched, so even a call that later throws
            // counts as writing activity for the repository.
            RegisterWritingActivity(orgId, repId);

            AttributeInfo attr = new AttributeInfo();
            // An id of -1 means "allocate". Any other value, for example one taken from a
            // replicated source, is kept as given.
            attr.Id = (id != -1)
                ? id
                : mSequences.GetNextRepositoryObjectId(orgId, repId);
            attr.RepId = repId;
            // Guid.Empty is treated as "not supplied" and replaced with a fresh guid, so the
            // stored attribute never carries an empty guid.
            attr.GUID = guid == System.Guid.Empty
                ? System.Guid.NewGuid()
                : guid;
            // Zero ticks means "use the server's current time". Otherwise the raw ticks become a
            // DateTime, so passing 638000000000000000 yields the DateTime with exactly those
            // ticks.
            attr.UtcTimeStamp = (utcTimeTicks == 0)
                ? SystemDateTime.GetDateTime()
                : new System.DateTime((long)utcTimeTicks);
            attr.FIdAcl = aclId;
            attr.Owner = owner;
            attr.Name = name;
            attr.Comment = comment;

            // The name is appended to the attribute names file before the row exists, because the
            // row keeps only the returned offset and not the string.
            long nameOffset = NameWriter.Write(
                attr.Name,
                mStorageFiles.GetRepositoryAttributeNamesFile(orgId, repId));

            // The comment goes into the blob index keyed by the object id. This happens before the
            // transaction check, so the comment is stored on both paths.
            StoreSingleComment(orgId, repId, (int)attr.Id, comment);

            // Force creates the SEID row if the owner is not yet known, so ownerId is always a
            // usable numeric id for the row.
            int ownerId = mSeidStore.GetOrCreateSeid(orgId, repId, owner, UserCreationControl.Active.Force);
            
            // Inside an explicit transaction only the row is queued. The ACL cache entry and the
            // replication log mapping are added on the direct path alone.
            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteAttribute(attr, nameOffset, ownerId, trId,
                    mTransactions.Files);
                return attr;
            }

            AttributeWriter.Write(attr, nameOffset, ownerId,
                mStorageFiles.GetRepositoryAttributesFile(orgId, repId));

            // Seeds the ACL cache with the new object's ACL so later permission checks do not need
            // to reread it. The long ids are narrowed to int as the cache expects.
            mAclIdCache.AddNewRepositoryObjectAclId(orgId, repId, (int)attr.Id, (int)aclId);
            MapObjectToReplicationLog(orgId, repId, (int)attr.Id, replicationLogId);

            return attr;
        }

        /// <summary>
        /// Returns the internal id of the attribute with the given guid, creating the attribute
        /// only when the guid is unknown. The first lookup lets existing attributes return without
        /// registering activity or writing anything.
        /// </summary>
        long IDataStore.GetInternalAttributeIdFromGuidOrCreateNew(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string name,
            System.Guid guid,
            Codice.CM.Common.SEID owner)
        {
            // A result of -1 signals that no attribute row carries this guid.
            long result = AttributeQuery.FindAttributeIdByGuid(orgId, repId, guid, mStorageFiles);

            if (result != -1)
                return result;

            // Activity is registered only after the lookup misses, because only the create branch
            // writes.
            RegisterWritingActivity(orgId, repId);

            // The name offset, the fresh id, the owner SEID and the repository-level ACL id are
            // all prepared up front, because the writer receives them together with the guid in a
            // single call.
            long nameOffset = NameWriter.Write(
                name, mStorageFiles.GetRepositoryAttributeNamesFile(orgId, repId));

            int newId = mSequences.GetNextRepositoryObjectId(orgId, repId);
            int seidOwner = mSeidStore.GetOrCreateSeid(
                orgId, repId, owner,
                UserCreationControl.Active.Force);

            // Internal attributes take the repository's own ACL id rather than a caller-supplied
            // one.
            long aclId = AclQuery.LoadRepositoryAclId(orgId, repId, mStorageFiles);

            long timestamp = SystemDateTime.GetFullTimestamp();

            // The writer gets both the new id and the guid and returns the id to use. The returned
            // value, not newId, is what callers receive.
            return AttributeWriter.GetIdFromGuidOrWriteNew(
                newId, guid, nameOffset, seidOwner, aclId, timestamp,
                mStorageFiles.GetRepositoryAttributesFile(orgId, repId));
        }

        /// <summary>
        /// Updates the timestamp of the attribute with this guid when one exists. Otherwise it
        /// creates the attribute carrying that timestamp, and nothing is returned either way.
        /// </summary>
        void IDataStore.CreateOrUpdateTimestampForInternalAttribute(
            uint orgId,
            RepId repId,
            string name,
            System.Guid guid,
            Codice.CM.Common.SEID owner,
            long timestamp)
        {
            RegisterWritingActivity(orgId, repId);

            // The try-update path returns true when a row with the guid was found and its
            // timestamp rewritten. In that case no name is appended and no id is drawn.
            if (AttributeWriter.TryUpdateAttributeTimestamp(
                    guid,
                    timestamp,
                    mStorageFiles.GetRepositoryAttributesFile(orgId, repId)))
            {
                return;
            }

            // This point is reached only when no row had the guid. The name is written first so
            // that its offset can go into the new row.
            long nameOffset = NameWriter.Write(
                name, mStorageFiles.GetRepositoryAttributeNamesFile(orgId, repId));

            long dummyCreationTimestamp = timestamp; // This is sending the modified date

            // The arguments are evaluated before the call, so the sequence id, SEID and ACL lookup
            // all happen on this path even if the writer finds the guid on its own.
            AttributeWriter.GetIdFromGuidOrWriteNew(
                mSequences.GetNextRepositoryObjectId(orgId, repId),
                guid,                                
                nameOffset,                          
                mSeidStore.GetOrCreateSeid(orgId, repId, owner, UserCreationControl.Active.Force),
                AclQuery.LoadRepositoryAclId(orgId, repId, mStorageFiles),
                dummyCreationTimestamp,
                mStorageFiles.GetRepositoryAttributesFile(orgId, repId));
        }

        /// <summary>
        /// Sets the value of an attribute on an object, updating the existing realization when
        /// there is one or writing a new one. Unlike CreateAttributeRealization, this method never
        /// consults a transaction.
        /// </summary>
        void IDataStore.CreateOrUpdateValueForAttributeRealization(
            uint orgId,
            RepId repId,
            long attributeId,
            long objectId,
            string value,
            Codice.CM.Common.SEID owner,
            long timestamp)
        {
            RegisterWritingActivity(orgId, repId);

            // The value is stored in the values file first, and only its offset travels into the
            // realization row.
            long valueOffset = AttributeRealizationWriter.GetValueOffset(
                value, mStorageFiles.GetRepositoryAttributeRealizationValuesFile(orgId, repId));
            
            // Because C# evaluates every argument before the call, a sequence id and a new guid
            // are produced on each call, whichever branch the writer takes.
            AttributeRealizationWriter.UpdateValueOrWriteNew(
                mSequences.GetNextRepositoryObjectId(orgId, repId),
                System.Guid.NewGuid(),
                mSeidStore.GetOrCreateSeid(orgId, repId, owner, UserCreationControl.Active.Force),
                timestamp,
                (int)attributeId,
                (int)objectId,
                valueOffset,
                mStorageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));
        }

        /// <summary>
        /// Creates one attribute realization and returns its object id. The id is always drawn from
        /// the sequence; unlike CreateAttribute there is no caller-supplied id.
        /// </summary>
        long IDataStore.CreateAttributeRealization(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long attrId,
            long srcObj,            
            string value,
            ulong utcTimeTicks,
            System.Guid guid,
            Codice.CM.Common.SEID owner,
            long replicationLogId,
            System.Guid trId)
        {
            RegisterWritingActivity(orgId, repId);

            // The id is drawn before the transaction decision, so both paths return the same aId.
            int aId = mSequences.GetNextRepositoryObjectId(orgId, repId);

            // The guid parameter is reassigned, so an empty guid is replaced with a fresh one
            // before either writer sees it.
            guid = (guid == System.Guid.Empty)
                ? System.Guid.NewGuid()
                : guid;

            // The value is written to the values file even on the transaction path. The
            // transaction row refers to it by offset.
            long valueOffset = AttributeRealizationWriter.GetValueOffset(
                value,
                mStorageFiles.GetRepositoryAttributeRealizationValuesFile(orgId, repId));

            // Zero ticks becomes the current server time in ticks. Nonzero values are cast
            // straight from ulong to long.
            long ticks = (utcTimeTicks == 0)
                ? SystemDateTime.GetDateTime().Ticks
                : (long)utcTimeTicks;

            int ownerId = mSeidStore.GetOrCreateSeid(orgId, repId, owner, UserCreationControl.Active.Force);

            // The transaction branch returns without the replication log mapping, which is done
            // only after a direct write.
            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteAttributeRealization(
                    aId,
                    guid,
                    ownerId,
                    ticks,
                    (int)attrId,
                    (int)srcObj,
                    valueOffset,
                    trId,
                    mTransactions.Files);

                return aId;
            }

            AttributeRealizationWriter.Write(
                aId,
                guid,
                ownerId,
                ticks,
                (int)attrId,
                (int)srcObj,
                valueOffset,
                mStorageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            // Does nothing when replicationLogId is -1 or the log row cannot be found; see
            // MapObjectToReplicationLog.
            MapObjectToReplicationLog(orgId, repId, aId, replicationLogId);

            return aId;
        }

        /// <summary>
        /// Creates one value-less realization of attrId for each source object id, using a single
        /// owner and timestamp for all of them. This is a batch form of CreateAttributeRealization
        /// without guids or replication mapping.
        /// </summary>
        void IDataStore.CreateAttributeRealizationsWithoutValues(
            uint orgId,
            RepId repId,
            long attrId,
            List<long> srcObjIds,
            ulong utcTimeTicks,
            Codice.CM.Common.SEID owner,
            System.Guid trId)
        {
            RegisterWritingActivity(orgId, repId);

            // One call reserves srcObjIds.Count ids and returns the starting id. Both writers
            // receive only that start together with the list, so the per-object ids derive from
            // it. For an empty list the count passed is zero.
            int startingId = mSequences.GetNextRepositoryObjectIds(orgId, repId, srcObjIds.Count);

            long ticks = (utcTimeTicks == 0)
                ? SystemDateTime.GetDateTime().Ticks
                : (long)utcTimeTicks;

            int ownerId = mSeidStore.GetOrCreateSeid(orgId, repId, owner, UserCreationControl.Active.Force);

            // The row format holds int object ids, so each long id is narrowed here once for both
            // writers.
            List<int> srcObjIdsInt = srcObjIds.Select(o => (int)o).ToList();

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteAttributeRealizationsWithoutValues(
                    startingId,
                    ownerId,
                    ticks,
                    (int)attrId,
                    srcObjIdsInt,
                    trId,
                    mTransactions.Files);

                return;
            }

            // A value offset of -1L is passed for every row, which is what makes these
            // realizations value-less.
            AttributeRealizationWriter.WriteManyWithSameValueOffset(
                startingId,
                ownerId,
                ticks,
                (int)attrId,
                srcObjIdsInt,
                -1L,
                mStorageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));
        }

        /// <summary>
        /// Creates a changeset row and returns the object id drawn from the sequence. The caller's
        /// csetId is stored separately as ChangesetId, so the two numbers differ.
        /// </summary>
        long IDataStore.CreateChangeset(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long csetId,
            string comment,
            long brId,
            System.DateTime timeStamp,
            long parentCset,
            bool bIsComplete,
            long rootRevId,
            System.Guid guid,
            Codice.CM.Common.SEID owner,
            System.Guid trId)
        {
            RegisterWritingActivity(orgId, repId);

            // The owner SEID is resolved before the id is drawn. When the owner is new, the SEID
            // is created first.
            int ownerId = mSeidStore.GetOrCreateSeid(orgId, repId, owner, UserCreationControl.Active.Force);

            int id = mSequences.GetNextRepositoryObjectId(orgId, repId);

            ChangesetInfo info = new ChangesetInfo();
            info.Id = id;
            info.ChangesetId = csetId;
            info.BranchId = brId;
            info.RootRevId = rootRevId;
            info.ParentId = parentCset;
            info.bIsComplete = bIsComplete;
            info.UtcTimeStamp = timeStamp;
            // The guid is stored exactly as given. No replacement of Guid.Empty happens here.
            info.GUID = guid;

            // The comment is stored under the object id, not under csetId, and this happens on
            // both paths.
            StoreSingleComment(orgId, repId, id, comment);

            // ChangesetWriter and TransactionWriter.WriteChangesets take parallel lists of rows
            // and owner ids, so a single changeset is wrapped into one-element lists matched by
            // index.
            var changesets = new List<ChangesetInfo>(1);
            changesets.Add(info);

            var owners = new List<int>(1);
            owners.Add(ownerId);

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteChangesets(
                    changesets, owners, trId, mTransactions.Files);

                return id;
            }

            ChangesetWriter.Write(
                changesets,
                owners,
                mStorageFiles.GetRepositoryChangesetsFile(orgId, repId));

            // The usage counter is increased only after a direct write. A changeset queued in a
            // transaction returns before this line.
            ServerPartialUsage.AddChangesets(orgId, repId, 1);

            return id;
        }

        /// <summary>
        /// Creates a branch and returns the filled BranchInfo. There is no transaction path: the
        /// row, its name, its comment and the ACL cache entry are all written directly.
        /// </summary>
        BranchInfo IDataStore.CreateBranch(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long csetId,
            string name,
            long parentId,
            string comment,
            ulong utcTimeTicks,
            System.Guid guid,
            long aclId,
            Codice.CM.Common.SEID owner)
        {
            RegisterWritingActivity(orgId, repId);

            int ownerId = mSeidStore.GetOrCreateSeid(orgId, repId, owner, UserCreationControl.Active.Force);

            // The new branch's id is taken from the shared repository object sequence, the same
            // one used for changesets, labels and reviews.
            int brId = mSequences.GetNextRepositoryObjectId(orgId, repId);

            System.DateTime timestamp =
                (utcTimeTicks == 0)
                ? SystemDateTime.GetDateTime()
                : new System.DateTime((long)utcTimeTicks);

            // IsSmart is set to true for every branch created here, whatever the caller passes.
            BranchInfo brInfo = new BranchInfo
            {
                Id = brId,
                RepId = repId,
                Changeset = csetId,
                GUID = guid == System.Guid.Empty ? System.Guid.NewGuid() : guid,
                Name = name,
                ParentBranch = parentId,
                Comment = comment,
                UtcTimeStamp = timestamp,
                FIdAcl = aclId,
                Owner = owner,
                IsSmart = true
            };

            var branches = new List<BranchInfo>(1);
            branches.Add(brInfo);

            var owners = new List<int>(1);
            owners.Add(ownerId);

            // BranchWriter receives both the branches file and the names file because the name is
            // written together with the row, unlike attributes, whose name is written separately
            // before the row.
            BranchWriter.Write(
                branches,
                owners,
                mStorageFiles.GetRepositoryBranchesFile(orgId, repId),
                mStorageFiles.GetRepositoryBranchNamesFile(orgId, repId));

            // The comment is stored after the row, keyed by the new branch id. A null or empty
            // comment stores nothing.
            StoreSingleComment(orgId, repId, brId, brInfo.Comment);

            mAclIdCache.AddNewRepositoryObjectAclId(orgId, repId, brId, (int)aclId);

            // The branch usage counter is always increased by one here, because this method has no
            // transaction branch.
            ServerPartialUsage.AddBranches(orgId, repId, 1);

            return brInfo;
        }

        /// <summary>
        /// Creates a marker, stored through LabelWriter in the labels files, and returns the filled
        /// MarkerInfo. There is no transaction path and no caller-supplied guid.
        /// </summary>
        MarkerInfo IDataStore.CreateMarker(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string name,
            long csetId,
            string comment,
            ulong utcTimeTicks,
            long aclId,
            Codice.CM.Common.SEID owner)
        {
            RegisterWritingActivity(orgId, repId);

            MarkerInfo info = new MarkerInfo();
            info.Id = mSequences.GetNextRepositoryObjectId(orgId, repId);
            info.RepId = repId;
            info.Owner = owner;
            info.FIdAcl = aclId;
            info.UtcTimeStamp = (utcTimeTicks == 0)
                ? SystemDateTime.GetDateTime()
                : new System.DateTime((long)utcTimeTicks);
            info.Name = name;
            info.Changeset = csetId;
            info.Comment = comment;
            // A fresh guid is always generated, since this method takes no guid parameter.
            info.GUID = System.Guid.NewGuid();

            var infos = new List<MarkerInfo>(1);
            infos.Add(info);

            var owners = new List<int>(1);
            // The owner SEID is resolved inside the list construction, in the same position as its
            // row in infos.
            owners.Add(mSeidStore.GetOrCreateSeid(orgId, repId, owner, UserCreationControl.Active.Force));

            LabelWriter.Write(
                infos,
                owners,
                mStorageFiles.GetRepositoryLabelsFile(orgId, repId),
                mStorageFiles.GetRepositoryLabelNamesFile(orgId, repId));

            StoreSingleComment(orgId, repId, (int)info.Id, info.Comment);

            // Like branches and attributes, the new marker's ACL id is added to the cache so
            // permission checks can find it without reloading.
            mAclIdCache.AddNewRepositoryObjectAclId(orgId, repId, (int)info.Id, (int)aclId);

            return info;
        }

        /// <summary>
        /// Creates a link realization, a row connecting src to dst through linkId, and returns its
        /// id. An id of -1 means allocate, and zero ticks or an empty guid are replaced with the
        /// current time and a new guid.
        /// </summary>
        long IDataStore.CreateLinkRealization(
            uint orgId,
            RepId repId,
            long id,
            long linkId,
            long src,
            long dst,
            ulong utcTimeTicks,
            System.Guid guid,
            Codice.CM.Common.SEID owner,
            System.Guid trId)
        {
            RegisterWritingActivity(orgId, repId);

            // All defaults are resolved while the row is constructed, so both paths below write an
            // identical row.
            LinkRealizationRow lrInfo = new LinkRealizationRow(
                (id == -1) ? mSequences.GetNextRepositoryObjectId(orgId, repId) : (int)id,
                (int)linkId,
                (int)src,
                (int)dst,
                mSeidStore.GetOrCreateSeid(orgId, repId, owner, UserCreationControl.Active.Force),
                (utcTimeTicks == 0) ? SystemDateTime.GetDateTime().Ticks : (long)utcTimeTicks,
                (guid == System.Guid.Empty) ? System.Guid.NewGuid() : guid
            );

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteLinkRealization(lrInfo, trId, mTransactions.Files);
                return lrInfo.Id;
            }

            // The row is passed by ref, so lrInfo.Id read on the next line reflects the row as the
            // writer leaves it.
            LinkRealizationWriter.Write(
                ref lrInfo, mStorageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            return lrInfo.Id;
        }

        /// <summary>
        /// Records a move of itemId from srcPath under srcDirRevId to dstPath under dstDirRevId and
        /// returns the new id. Here utcTimeTicks is already a long, so no cast is needed, and zero
        /// still means now.
        /// </summary>
        long IDataStore.CreateMoveRealization(
            uint orgId,
            RepId repId,
            long itemId,
            string srcPath,
            long srcDirRevId,
            string dstPath,
            long dstDirRevId,
            long utcTimeTicks,
            System.Guid guid,
            Codice.CM.Common.SEID owner,
            System.Guid trId)
        {
            RegisterWritingActivity(orgId, repId);

            // The id is always drawn from the sequence; the method has no id parameter. The guid
            // is stored as a byte array, with Guid.Empty replaced by a new guid first.
            MoveRealizationRow moveRow = new MoveRealizationRow(
                mSequences.GetNextRepositoryObjectId(orgId, repId),
                mSeidStore.GetOrCreateSeid(orgId, repId, owner, UserCreationControl.Active.Force),
                (int)itemId,
                (int)srcDirRevId,
                (int)dstDirRevId,
                srcPath,
                dstPath,
                (utcTimeTicks == 0) ? SystemDateTime.GetDateTime().Ticks : utcTimeTicks,
                (guid == System.Guid.Empty) ? System.Guid.NewGuid().ToByteArray() : guid.ToByteArray());

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteMoveRealization(moveRow, trId, mTransactions.Files);
                return moveRow.Id;
            }

            MoveRealizationWriter.Write(
                moveRow, mStorageFiles.GetRepositoryMoveRealizationsFile(orgId, repId));

            return moveRow.Id;
        }

        /// <summary>
        /// Creates a code review or merge request, optionally with a first reviewer row for the
        /// assignee, and returns the review id. It honours -1 for newId and MinValue for modified.
        /// </summary>
        long IDataStore.CreateReview(
            uint orgId,
            RepId repId,
            long newId,
            string title,
            long targetId,
            int status,
            Codice.CM.Common.SEID assignee,
            int targetType,
            System.DateTime timestamp,
            System.DateTime modified,
            long replicationLogId,
            System.Guid guid,
            MergeRequestStatus mergeRequestStatus,
            long mergeDestinationBranchId,
            Codice.CM.Common.SEID owner,
            System.Guid trId)
        {
            RegisterWritingActivity(orgId, repId);

            if (newId == -1)
            {
                newId = mSequences.GetNextRepositoryObjectId(orgId, repId);
            }

            // An unset modified time takes the creation timestamp, so a new review starts with
            // equal created and modified values.
            if (modified == System.DateTime.MinValue)
            {
                modified = timestamp;
            }

            // The title is appended to the titles file before the row is built, because the row
            // stores titleOffset rather than the text.
            long titleOffset = NameWriter.Write(title,
                mStorageFiles.GetRepositoryReviewTitlesFile(orgId, repId));

            // With no assignee an Empty sentinel row is used. The IsEmpty checks below then skip
            // writing any reviewer row.
            ReviewUserRow reviewUserRow = (assignee == null) ?
                ReviewUserRow.Empty : new ReviewUserRow(
                    (int)newId,
                    mSeidStore.GetOrCreateSeid(
                        orgId, repId, assignee, UserCreationControl.Active.Force),
                    0,
                    0);

            // Status, target type and merge request status are narrowed to byte for the row, and
            // ids to int. Values outside those ranges would be truncated by the casts.
            ReviewRow reviewRow = new ReviewRow(
                (int)newId,
                (guid == System.Guid.Empty) ? System.Guid.NewGuid() : guid,
                mSeidStore.GetOrCreateSeid(orgId, repId, owner, UserCreationControl.Active.Force),
                timestamp.Ticks,
                modified.Ticks,
                titleOffset,
                (int)targetId,
                (byte)status,
                (byte)targetType,
                false,
                false,
                (byte)mergeRequestStatus,
                (int)mergeDestinationBranchId);

            // In a transaction the review row is queued first and then the optional reviewer row,
            // each tagged with its own ObjectType.
            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteReview(
                    reviewRow, mTransactions.Files, trId, TransactionFiles.ObjectType.Review);

                if (ReviewUserRow.IsEmpty(ref reviewUserRow))
                {
                    return newId;
                }

                TransactionWriter.WriteReviewUser(
                    reviewUserRow, trId,
                    mTransactions.Files, TransactionFiles.ObjectType.ReviewUser);

                return newId;
            }

            // The direct path writes the review, maps it to the replication log, and only then
            // writes the reviewer row, if there is one.
            ReviewWriter.Write(ref reviewRow,
                mStorageFiles.GetRepositoryReviewsFile(orgId, repId));

            MapObjectToReplicationLog(orgId, repId, (int)newId, replicationLogId);

            if (ReviewUserRow.IsEmpty(ref reviewUserRow))
            {
                return newId;
            }

            ReviewUserWriter.Write(ref reviewUserRow,
                mStorageFiles.GetRepositoryReviewUsersFile(orgId, repId));

            return newId;
        }

        /// <summary>
        /// Plain review comment: delegates to CreateCodeReviewComment with the Comment type and -1
        /// for the parent comment, the changeset and the applied-in changeset.
        /// </summary>
        long IDataStore.CreateReviewComment(
            uint orgId,
            RepId repId,
            long reviewId,
            long revisionId,
            string locationSpec,
            string commentText,
            ulong utcTimeTicks,
            long replicationLogId,
            System.Guid guid,
            Codice.CM.Common.SEID owner,
            System.Guid trId)
        {
            return ((IDataStore)this).CreateCodeReviewComment(
                orgId, repId, reviewId, commentText,
                CodeReviewCommentType.Comment, -1L, revisionId,
                locationSpec, -1L, -1L, utcTimeTicks, replicationLogId, guid, owner, trId);
        }

        /// <summary>
        /// Creates a review comment of any type and bumps the parent review's modified time to the
        /// comment's timestamp. The comment's text goes to the comment store and its location spec
        /// to the specs file.
        /// </summary>
        long IDataStore.CreateCodeReviewComment(
            uint orgId,
            RepId repId,
            long reviewId,
            string commentText,
            CodeReviewCommentType type,
            long parentCommentId,
            long revisionId,
            string locationSpec,
            long changesetId,
            long appliedInChangesetId,
            ulong utcTimeTicks,
            long replicationLogId,
            System.Guid guid,
            Codice.CM.Common.SEID owner,
            System.Guid trId)
        {
            RegisterWritingActivity(orgId, repId);

            int commentObjId = mSequences.GetNextRepositoryObjectId(orgId, repId);

            // A null locationSpec is stored as an empty string, so the spec offset is always
            // valid.
            var specOffset = NameWriter.Write(locationSpec ?? string.Empty,
                mStorageFiles.GetRepositoryReviewCommentSpecsFile(orgId, repId));

            // The comment text is stored keyed by the comment's own object id, not by the review
            // id.
            StoreSingleComment(orgId, repId, commentObjId, commentText);

            // The same value is used as both the created time and the timestamp, so a new comment
            // has not been modified yet.
            var timestamp = (utcTimeTicks == 0) ? SystemDateTime.GetDateTime().Ticks : (long)utcTimeTicks;

            ReviewCommentRow commentRow = new ReviewCommentRow(
                commentObjId,
                (guid == System.Guid.Empty) ? System.Guid.NewGuid() : guid,
                mSeidStore.GetOrCreateSeid(orgId, repId, owner, UserCreationControl.Active.Force),
                timestamp, // created
                timestamp, // timestamp
                specOffset,
                (int)reviewId,
                (int)revisionId,
                (int)changesetId,
                (int)parentCommentId,
                (byte)type,
                (int)appliedInChangesetId);

            // In a transaction the parent review must also show the new modified time. If the
            // review row is already queued in this transaction it is left alone; otherwise the
            // committed row is read, given the comment's timestamp and queued as a ReviewUpdate.
            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteReviewComment(
                    commentRow, trId, mTransactions.Files,
                    TransactionFiles.ObjectType.ReviewComment);

                if (TransactionReader.ExistsReviewInTransaction(
                    (int)reviewId, mTransactions.Files, trId))
                {
                    return commentObjId;
                }

                var reviewRow = ReviewReader.ReadFirst(
                    new FindByReviewId((int)reviewId),
                    mStorageFiles.GetRepositoryReviewsFile(orgId, repId));

                reviewRow.ModifiedTimestamp = commentRow.Timestamp;

                TransactionWriter.WriteReview(
                    reviewRow, mTransactions.Files, trId,
                    TransactionFiles.ObjectType.ReviewUpdate);

                return commentObjId;
            }

            // The direct path writes the comment and then updates only the review's modified
            // timestamp in place, without rewriting the whole review row.
            ReviewCommentWriter.Write(ref commentRow,
                mStorageFiles.GetRepositoryReviewCommentsFile(orgId, repId));

            ReviewWriter.UpdateModifiedTimestamp((int)reviewId, commentRow.Timestamp,
                mStorageFiles.GetRepositoryReviewsFile(orgId, repId));

            MapObjectToReplicationLog(orgId, repId, commentObjId, replicationLogId);

            return commentObjId;
        }

        /// <summary>
        /// Renames a branch by appending the new name and repointing the branch row at its offset.
        /// The earlier name stays in the names file.
        /// </summary>
        void IDataStore.RenameBranch(
            uint orgId,
            RepId repId,
            long brId,
            string newName)
        {
            RegisterWritingActivity(orgId, repId);

            long nameOffset = NameWriter.Write(
                newName, mStorageFiles.GetRepositoryBranchNamesFile(orgId, repId));

            BranchWriter.UpdateBranchName((int)brId, nameOffset,
                mStorageFiles.GetRepositoryBranchesFile(orgId, repId));
        }

        /// <summary>
        /// Creates a link definition and returns the filled LinkInfo. An id of -1 means allocate
        /// and zero ticks mean now, but the guid is stored exactly as given.
        /// </summary>
        LinkInfo IDataStore.CreateLink(
            uint orgId,
            RepId repId,
            long id,
            string name,
            string comment,
            ulong utcTimeTicks,
            System.Guid guid,
            long aclId,
            Codice.CM.Common.SEID owner,
            System.Guid trId)
        {
            RegisterWritingActivity(orgId, repId);

            LinkInfo info = new LinkInfo();
            // infoId is computed once and reused for the row, the comment key and the ACL cache
            // entry, so all three refer to the same object.
            int infoId = (id == -1) ? mSequences.GetNextRepositoryObjectId(orgId, repId) : (int)id;

            int ownerId = mSeidStore.GetOrCreateSeid(orgId, repId, owner, UserCreationControl.Active.Force);
            
            info.RepId = repId;
            info.Id = infoId;
            info.Name = name;
            info.Comment = comment;
            info.GUID = guid;
            info.FIdAcl = aclId;
            info.Owner = owner;
            info.UtcTimeStamp = (utcTimeTicks != 0)
                ? new System.DateTime((long)utcTimeTicks)
                : SystemDateTime.GetDateTime();

            // The name and the comment are both written before the transaction check, so they
            // reach the storage files even when the row only goes into the transaction.
            long nameOffset = NameWriter.Write(
                info.Name, mStorageFiles.GetRepositoryLinkNamesFile(orgId, repId));

            StoreSingleComment(orgId, repId, infoId, comment);

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteLink(info, nameOffset, ownerId,
                    trId, mTransactions.Files);

                return info;
            }

            LinkWriter.Write(info, nameOffset, ownerId,
                mStorageFiles.GetRepositoryLinksFile(orgId, repId));

            // The ACL cache is updated only after a direct write. In a transaction the method
            // returns before this point.
            mAclIdCache.AddNewRepositoryObjectAclId(orgId, repId, infoId, (int)aclId);

            return info;
        }

        /// <summary>
        /// Replaces the comment of any object id. The writer receives the blob index file and its
        /// cache together so that both stay consistent.
        /// </summary>
        void IDataStore.UpdateObjectComment(
            uint orgId,
            RepId repId,
            long objId,
            string newComment)
        {
            RegisterWritingActivity(orgId, repId);

            CommentWriter.UpdateComment(
                orgId, repId, (int)objId, newComment,
                mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(orgId, repId),
                mStorageFiles);
        }

        /// <summary>
        /// Points an existing realization at a newly stored value and sets its timestamp. The new
        /// value is appended to the values file on both paths, before the transaction check.
        /// </summary>
        void IDataStore.UpdateAttributeRealization(
            uint orgId,
            RepId repId,
            long attributeRealId,
            string newValue,
            System.DateTime utcTimestamp,
            System.Guid trId)
        {
            RegisterWritingActivity(orgId, repId);

            long valueOffset = AttributeRealizationWriter.GetValueOffset(
                newValue, mStorageFiles.GetRepositoryAttributeRealizationValuesFile(orgId, repId));

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteAttributeRealizationUpdate(
                    (int)attributeRealId, valueOffset, utcTimestamp.Ticks, trId,
                    mTransactions.Files);

                return;
            }

            AttributeRealizationWriter.UpdateAttributeRealization(
                (int)attributeRealId, valueOffset, utcTimestamp.Ticks,
                mStorageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));
        }

        /// <summary>
        /// Moves a marker to another changeset. The batch label writer takes a list, so a single
        /// LabeledCset is wrapped in one.
        /// </summary>
        void IDataStore.UpdateMarkerChangeset(
            uint orgId,
            RepId repId,
            long markerId,
            long changesetId)
        {
            RegisterWritingActivity(orgId, repId);

            List<LabeledCset> lcsets = new List<LabeledCset>();

            LabeledCset lc = new LabeledCset();
            lc.LabelId = markerId;
            lc.ChangesetId = changesetId;

            lcsets.Add(lc);

            LabelWriter.UpdateLabelChangesets(lcsets, mStorageFiles.GetRepositoryLabelsFile(orgId, repId));
        }

        /// <summary>
        /// Marks a changeset as complete and records its root revision. In a transaction the update
        /// is only queued; otherwise the changeset row is rewritten directly.
        /// </summary>
        void IDataStore.UpdateChangesetAsComplete(
            uint orgId,
            RepId repId,
            long csetObjId,
            long rootRevId,
            System.Guid trId)
        {
            RegisterWritingActivity(orgId, repId);

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteChangesetAsComplete(
                    (int)csetObjId, (int)rootRevId, trId,
                    mTransactions.Files);

                return;
            }

            ChangesetWriter.UpdateChangesetAsComplete(
                (int)csetObjId, (int)rootRevId,
                mStorageFiles.GetRepositoryChangesetsFile(orgId, repId));
        }

        /// <summary>
        /// Updates a review created in the older single-assignee form. It first reconciles the
        /// reviewer rows with the assignee and then rewrites the review row, which is built from
        /// those reviewers.
        /// </summary>
        void IDataStore.UpdateLegacyReview(
            uint orgId,
            RepId repId,
            long id,
            string title,
            long targetId,
            int status,
            Codice.CM.Common.SEID assignee,
            int targetType,
            DateTime modified,
            System.Guid trId)
        {
            RegisterWritingActivity(orgId, repId);

            // -1 stands for "no assignee" in UpdateReviewersFromLegacyReview.
            int assigneeId = (assignee != null) ? mSeidStore.GetOrCreateSeid(
                orgId, repId, assignee, UserCreationControl.Active.Force) : -1;

            int reviewId =(int)id;

            // Reviewer rows are written, or queued, before the review row is built, because the
            // review row is derived from the resulting list.
            List<ReviewUserRow> reviewers = UpdateReviewersFromLegacyReview(
                orgId, repId, reviewId, assigneeId, status,
                mStorageFiles, mTransactions, trId);

            // A null title is passed on as an empty string, and the reviewers list is handed over
            // so the row can be built from it.
            ReviewRow row = ReviewStore.BuildLegacyReviewToUpdate(
                orgId, repId, reviewId, title ?? string.Empty, (int)targetId, (byte)status,
                (byte)targetType, modified, reviewers ,mStorageFiles);

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteReview(
                    row,
                    mTransactions.Files,
                    trId,
                    TransactionFiles.ObjectType.ReviewUpdate);

                return;
            }

            ReviewWriter.Update(ref row, mStorageFiles.GetRepositoryReviewsFile(orgId, repId));
        }

        /// <summary>
        /// Makes the stored reviewer rows match a legacy single assignee and returns the resulting
        /// list. Example: the review has one row for user 7 whose Type is 0, and the call brings
        /// assignee 9 with status 2. User 9 is not found, the lone Type-0 row for 7 is deleted and
        /// the list cleared, and a row for 9 with status 2 is added, so one row for user 9 is
        /// returned. Each write goes to the transaction or directly to the file.
        /// </summary>
        static List<ReviewUserRow> UpdateReviewersFromLegacyReview(
            uint orgId,
            RepId repId,
            int reviewId,
            int assigneeId,
            int status,
            StorageFiles storageFiles,
            ExplicitTransactions transactions,
            System.Guid trId)
        {
            List<ReviewUserRow> result = ReviewQuery.GetReviewUsers(
                orgId, repId, reviewId, storageFiles);

            // Without an assignee, no search is made and reviewerIndex stays -1.
            int reviewerIndex = assigneeId == -1 ? -1 : result.FindIndex(row => row.UserId == assigneeId);

            // If the assignee is already a reviewer, only their status can change. When it already
            // matches, nothing is written and the list is returned unchanged.
            if (reviewerIndex != -1)
            {
                ReviewUserRow row = result[reviewerIndex];
                if (row.Status == (byte)status)
                    return result;

                row.Status = (byte)status;
                // ReviewUserRow is copied out of the list, so the modified copy is stored back at
                // the same index to keep the returned list current.
                result[reviewerIndex] = row;

                if (transactions.IsExplicitTransactionOnRep(repId, trId))
                {
                    TransactionWriter.WriteReviewUser(
                        row, trId, transactions.Files,
                        TransactionFiles.ObjectType.ReviewUserUpdate);

                    return result;
                }

                ReviewUserWriter.Update(ref row,
                    storageFiles.GetRepositoryReviewUsersFile(orgId, repId));
                return result;
            }

            // An assignee that is absent or new replaces the previous one, but only when the
            // review holds exactly one reviewer row and that row has Type 0. Reviews with several
            // reviewer rows keep them all.
            if (result.Count == 1 && result[0].Type == 0)
            {
                if (transactions.IsExplicitTransactionOnRep(repId, trId))
                {
                    TransactionWriter.WriteReviewUser(
                        result[0],
                        trId,
                        transactions.Files,
                        TransactionFiles.ObjectType.ReviewUserDelete);
                }
                else
                {
                    // The final true argument is passed straight to the writer's Delete.
                    ReviewUserWriter.Delete(
                        new FindByReviewUserIdTypeAndReviewId(
                            result[0].UserId, result[0].Type, result[0].ReviewId),
                        storageFiles.GetRepositoryReviewUsersFile(orgId, repId),
                        true);
                }

                result.Clear();
            }

            // With no assignee the method stops here, after any removal of the previous sole
            // reviewer, and adds nothing.
            if (assigneeId == -1)
                return result;

            ReviewUserRow newRow = new ReviewUserRow(reviewId, assigneeId, 0, (byte)status);
            result.Add(newRow);

            if (transactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteReviewUser(
                    newRow, trId,
                    transactions.Files, TransactionFiles.ObjectType.ReviewUser);

                return result;
            }

            ReviewUserWriter.Write(ref newRow,
                storageFiles.GetRepositoryReviewUsersFile(orgId, repId));

            return result;
        }

        /// <summary>
        /// Stores a new title text and points the review row at it, also passing the timestamp to
        /// the writer.
        /// </summary>
        void IDataStore.UpdateReviewTitle(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long id,
            string title,
            DateTime timestamp,
            System.Guid trId)
        {
            RegisterWritingActivity(orgId, repId);

            long titleOffset = NameWriter.Write(title,
                mStorageFiles.GetRepositoryReviewTitlesFile(orgId, repId));

            ReviewWriter.UpdateTitle((int)id, titleOffset, timestamp,
                mStorageFiles.GetRepositoryReviewsFile(orgId, repId));
        }

        /// <summary>
        /// Sets a review's status together with the timestamp by rewriting its row in the reviews
        /// file.
        /// </summary>
        void IDataStore.UpdateReviewStatus(
            uint orgId,
            RepId repId,
            long id,
            CodeReviewStatus status,
            DateTime timestamp,
            System.Guid trId)
        {
            RegisterWritingActivity(orgId, repId);

            ReviewWriter.UpdateStatus((int)id, status, timestamp,
                mStorageFiles.GetRepositoryReviewsFile(orgId, repId));
        }

        /// <summary>
        /// Sets a merge request's status and modified time. In a transaction there is no partial
        /// update, so the committed row is read, both fields are changed on the copy and the whole
        /// row is queued as a ReviewUpdate.
        /// </summary>
        void IDataStore.UpdateMergeRequestStatus(
            uint orgId,
            RepId repId,
            long id,
            MergeRequestStatus status,
            DateTime timestamp,
            System.Guid trId)
        {
            RegisterWritingActivity(orgId, repId);

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                ReviewRow row = ReviewReader.ReadFirst(new FindByReviewId((int)id),
                    mStorageFiles.GetRepositoryReviewsFile(orgId, repId));
                row.MergeRequestStatus = (byte)status;
                row.ModifiedTimestamp = timestamp.Ticks;

                TransactionWriter.WriteReview(
                    row,
                    mTransactions.Files,
                    trId,
                    TransactionFiles.ObjectType.ReviewUpdate);

                return;
            }

            ReviewWriter.UpdateMergeRequestStatus((int)id, status, timestamp,
                mStorageFiles.GetRepositoryReviewsFile(orgId, repId));
        }

        /// <summary>
        /// Sets the branch a merge request will merge into, narrowing both ids to int for the row.
        /// </summary>
        void IDataStore.UpdateMergeRequestDestinationBranch(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long id,
            long mergeDestinationBranchId,
            DateTime timestamp,
            System.Guid trId)
        {
            RegisterWritingActivity(orgId, repId);

            ReviewWriter.UpdateMergeRequestDestinationBranch((int)id, (int)mergeDestinationBranchId, timestamp,
                mStorageFiles.GetRepositoryReviewsFile(orgId, repId));
        }

        /// <summary>
        /// Rewrites an existing review comment and bumps its review's modified time. Null spec or
        /// text values become empty strings before the row is built.
        /// </summary>
        void IDataStore.UpdateReviewComment(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long id,
            long reviewId,
            long revisionId,
            string locationSpec,
            string commentText,
            DateTime timestamp,
            System.Guid trId)
        {
            RegisterWritingActivity(orgId, repId);

            ReviewCommentRow commentRow = ReviewStore.BuildReviewCommentToUpdate(orgId, repId, (int)id,
                (int)reviewId, (int)revisionId, locationSpec ?? string.Empty, commentText ?? string.Empty, timestamp,
                mStorageFiles, mBlobIndexCache);

            // This follows the same pattern as CreateCodeReviewComment. The comment update is
            // queued, and the committed review row is queued with a new modified time unless the
            // review is already part of this transaction.
            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteReviewComment(commentRow, trId, mTransactions.Files,
                    TransactionFiles.ObjectType.ReviewCommentUpdate);

                if (TransactionReader.ExistsReviewInTransaction((int)reviewId, mTransactions.Files, trId))
                {
                    return;
                }

                var reviewRow = ReviewReader.ReadFirst(new FindByReviewId((int)reviewId),
                    mStorageFiles.GetRepositoryReviewsFile(orgId, repId));

                reviewRow.ModifiedTimestamp = commentRow.Timestamp;

                TransactionWriter.WriteReview(reviewRow, mTransactions.Files, trId,
                    TransactionFiles.ObjectType.ReviewUpdate);

                return;
            }

            // The direct path takes the modified time from the timestamp argument. The transaction
            // path above uses the row's Timestamp from BuildReviewCommentToUpdate instead.
            ReviewCommentWriter.Update(ref commentRow, mStorageFiles.GetRepositoryReviewCommentsFile(orgId, repId));
            ReviewWriter.UpdateModifiedTimestamp((int)reviewId, timestamp.Ticks,
                mStorageFiles.GetRepositoryReviewsFile(orgId, repId));
        }

        /// <summary>
        /// Adds a reviewer to a review and returns their info. If they are already a reviewer,
        /// nothing is written and their stored status is returned.
        /// </summary>
        CodeReviewerInfo IDataStore.AddReviewUser(
            uint orgId,
            RepId repId,
            long reviewId,
            Codice.CM.Common.SEID reviewer,
            DateTime timestamp,
            System.Guid trId)
        {
            var reviewers = ReviewQuery.GetReviewUsers(orgId, repId, (int)reviewId, mStorageFiles);
            // GetOrCreateSeid runs before the existence check, so an unknown reviewer gets a SEID
            // row even when the method ends up writing nothing else.
            var newReviewerId = mSeidStore.GetOrCreateSeid(
                orgId, repId, reviewer, UserCreationControl.Active.Force);

            var existingReviewer = ReviewStore.GetReviewer(newReviewerId, reviewers);
            if (!ReviewUserRow.IsEmpty(ref existingReviewer))
            {
                return new CodeReviewerInfo
                {
                    Reviewer = reviewer,
                    Status = (CodeReviewStatus)existingReviewer.Status
                };
            }

            // Activity is registered only once a write is certain, after the already-a-reviewer
            // return.
            RegisterWritingActivity(orgId, repId);

            // The new row is written with 0 as its last two values, while the returned info
            // reports UnderReview. Any change to one of these needs a matching change to the
            // other.
            ReviewUserRow row = new ReviewUserRow(
                (int)reviewId,
                newReviewerId,
                0,
                0);

            var newReviewer = new CodeReviewerInfo
            {
                Reviewer = reviewer,
                Status = CodeReviewStatus.UnderReview,
            };

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteReviewUser(
                    row, trId, mTransactions.Files, TransactionFiles.ObjectType.ReviewUser);

                // Also bumps the review's modified time inside the transaction, unless the review
                // row is already queued there.
                if (TransactionReader.ExistsReviewInTransaction((int)reviewId, mTransactions.Files, trId))
                {
                    return newReviewer;
                }

                var reviewRow = ReviewReader.ReadFirst(
                    new FindByReviewId((int)reviewId),
                    mStorageFiles.GetRepositoryReviewsFile(orgId, repId));

                reviewRow.ModifiedTimestamp = timestamp.Ticks;

                TransactionWriter.WriteReview(
                    reviewRow, mTransactions.Files, trId,
                    TransactionFiles.ObjectType.ReviewUpdate);

                return newReviewer;
            }

            // Directly writes the reviewer row and then updates only the review's modified
            // timestamp.
            ReviewUserWriter.Write(ref row,
                mStorageFiles.GetRepositoryReviewUsersFile(orgId, repId));

            ReviewWriter.UpdateModifiedTimestamp((int)reviewId, timestamp.Ticks,
                mStorageFiles.GetRepositoryReviewsFile(orgId, repId));

            return newReviewer;
        }

        /// <summary>
        /// Removes a reviewer from a review. It returns quietly when the SEID is unknown to the
        /// cache or when GetReviewerToRemove finds no matching row.
        /// </summary>
        void IDataStore.RemoveReviewUser(
            uint orgId,
            RepId repId,
            long reviewId,
            Codice.CM.Common.SEID reviewer,
            DateTime timestamp,
            System.Guid trId)
        {
            int reviewerId;
            // This only looks the SEID up and never creates one. A reviewer without a SEID in this
            // repository cannot be on the review, so there is nothing to remove.
            if (!mSeidCache.TryGetRepositorySeidId(orgId, repId, reviewer, out reviewerId))
            {
                return;
            }

            var reviewers = ReviewQuery.GetReviewUsers(orgId, repId, (int)reviewId, mStorageFiles);
            var reviewerToRemove = ReviewStore.GetReviewerToRemove(reviewerId, reviewers);
            if (ReviewUserRow.IsEmpty(ref reviewerToRemove))
            {
                return;
            }

            RegisterWritingActivity(orgId, repId);

            // The deletion is queued as a ReviewUserDelete, and the review's modified time is
            // queued too unless the review is already in the transaction.
            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteReviewUser(
                    reviewerToRemove,
                    trId, mTransactions.Files,
                    TransactionFiles.ObjectType.ReviewUserDelete);

                if (TransactionReader.ExistsReviewInTransaction((int)reviewId, mTransactions.Files, trId))
                {
                    return;
                }

                var reviewRow = ReviewReader.ReadFirst(
                    new FindByReviewId((int)reviewId),
                    mStorageFiles.GetRepositoryReviewsFile(orgId, repId));

                reviewRow.ModifiedTimestamp = timestamp.Ticks;

                TransactionWriter.WriteReview(
                    reviewRow, mTransactions.Files, trId,
                    TransactionFiles.ObjectType.ReviewUpdate);

                return;
            }

            // The delete condition matches user id, type and review id together, so only this
            // reviewer's row on this review is removed.
            ReviewUserWriter.Delete(
                new FindByReviewUserIdTypeAndReviewId(
                    reviewerToRemove.UserId, reviewerToRemove.Type, reviewerToRemove.ReviewId),
                mStorageFiles.GetRepositoryReviewUsersFile(orgId, repId),
                true);

            ReviewWriter.UpdateModifiedTimestamp((int)reviewId, timestamp.Ticks,
                mStorageFiles.GetRepositoryReviewsFile(orgId, repId));
        }

        /// <summary>
        /// Changes a reviewer's status and returns the resulting info. It returns null when the
        /// SEID is unknown or the user is not a reviewer of this review.
        /// </summary>
        CodeReviewerInfo IDataStore.UpdateReviewUser(
            uint orgId,
            RepId repId,
            long reviewId,
            Codice.CM.Common.SEID reviewer,
            CodeReviewStatus status,
            DateTime timestamp,
            System.Guid trId)
        {
            int reviewerId;
            if (!mSeidCache.TryGetRepositorySeidId(
                orgId, repId, reviewer, out reviewerId))
            {
                return null;
            }

            var reviewers = ReviewQuery.GetReviewUsers(orgId, repId, (int)reviewId, mStorageFiles);
            var reviewerToUpdate = ReviewStore.GetReviewer(reviewerId, reviewers);
            if (ReviewUserRow.IsEmpty(ref reviewerToUpdate))
            {
                return null;
            }

            RegisterWritingActivity(orgId, repId);

            // When the stored status already matches, the info is returned without writing a row
            // or bumping the review's modified time.
            if (reviewerToUpdate.Status == (byte)status)
            {
                return new CodeReviewerInfo
                {
                    Reviewer = reviewer,
                    Status = status
                };
            }

            // reviewerToUpdate is a local copy, so this change reaches storage only through the
            // writes below.
            reviewerToUpdate.Status = (byte)status;

            var updatedReviewer = new CodeReviewerInfo
            {
                Reviewer = reviewer,
                Status = (CodeReviewStatus)reviewerToUpdate.Status,
            };

            // Queues the reviewer update and, unless the review is already queued, the committed
            // review row with the new modified time.
            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteReviewUser(
                    reviewerToUpdate,
                    trId,
                    mTransactions.Files,
                    TransactionFiles.ObjectType.ReviewUserUpdate);

                if (TransactionReader.ExistsReviewInTransaction((int)reviewId, mTransactions.Files, trId))
                {
                    return updatedReviewer;
                }

                var reviewRow = ReviewReader.ReadFirst(
                    new FindByReviewId((int)reviewId),
                    mStorageFiles.GetRepositoryReviewsFile(orgId, repId));

                reviewRow.ModifiedTimestamp = timestamp.Ticks;

                TransactionWriter.WriteReview(
                    reviewRow, mTransactions.Files, trId,
                    TransactionFiles.ObjectType.ReviewUpdate);

                return updatedReviewer;
            }

            ReviewUserWriter.Update(ref reviewerToUpdate,
                mStorageFiles.GetRepositoryReviewUsersFile(orgId, repId));

            ReviewWriter.UpdateModifiedTimestamp((int)reviewId, timestamp.Ticks,
                mStorageFiles.GetRepositoryReviewsFile(orgId, repId));

            return updatedReviewer;
        }

        /// <summary>
        /// Records which changeset applied a review comment, then bumps the modified time of the
        /// comment's review. The review id comes from the stored comment row itself.
        /// </summary>
        void IDataStore.SetCodeReviewCommentAppliedInChangeset(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long commentId,
            long changesetId,
            System.DateTime timestamp)
        {
            RegisterWritingActivity(orgId, repId);

            // The row is read in full and rewritten with only AppliedInChangesetId changed, so its
            // other fields keep their stored values.
            var commentToUpdate = ReviewCommentReader.ReadFirst(
                new FindByReviewCommentId((int)commentId),
                mStorageFiles.GetRepositoryReviewCommentsFile(orgId, repId));

            commentToUpdate.AppliedInChangesetId = (int)changesetId;

            ReviewCommentWriter.Update(ref commentToUpdate,
                mStorageFiles.GetRepositoryReviewCommentsFile(orgId, repId));

            ReviewWriter.UpdateModifiedTimestamp(commentToUpdate.ReviewId, timestamp.Ticks,
                mStorageFiles.GetRepositoryReviewsFile(orgId, repId));
        }

        /// <summary>
        /// Renames a marker. The writer receives both the labels file and the label names file,
        /// unlike RenameBranch, which writes the name itself first.
        /// </summary>
        void IDataStore.RenameMarker(
            uint orgId,
            RepId repId,
            long markerId,
            string newName)
        {
            RegisterWritingActivity(orgId, repId);

            LabelWriter.UpdateLabelName(
                (int)markerId, newName, mStorageFiles.GetRepositoryLabelsFile(orgId, repId),
                mStorageFiles.GetRepositoryLabelNamesFile(orgId, repId));
        }

        /// <summary>
        /// Renames an attribute definition, passing both the attributes file and the names file to
        /// the writer.
        /// </summary>
        void IDataStore.RenameAttribute(
            uint orgId,
            RepId repId,
            long attributeId,
            string newName)
        {
            RegisterWritingActivity(orgId, repId);

            AttributeWriter.UpdateAttributeName(
                (int)attributeId, newName, mStorageFiles.GetRepositoryAttributesFile(orgId, repId),
                mStorageFiles.GetRepositoryAttributeNamesFile(orgId, repId));
        }

        /// <summary>
        /// Moves a branch head to changesetId. The transaction path always reports true, while the
        /// direct path returns whatever BranchWriter.UpdateBranchHead reports.
        /// </summary>
        bool IDataStore.UpdateBranchHead(
            uint orgId,
            RepId repId,
            long brId,
            long changesetId,
            System.Guid trId)
        {
            RegisterWritingActivity(orgId, repId);

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteBranchHeadUpdate(
                    (int)brId, (int)changesetId, trId, mTransactions.Files);

                return true;
            }

            return BranchWriter.UpdateBranchHead((int)brId, (int)changesetId,
                mStorageFiles.GetRepositoryBranchesFile(orgId, repId));
        }

        /// <summary>
        /// Deletes a single attribute realization by its own id.
        /// </summary>
        void IDataStore.RemoveAttributeRealization(
            uint orgId,
            RepId repId,
            long id)
        {
            RegisterWritingActivity(orgId, repId);

            AttributeRealizationWriter.DeleteAttributeRealization(
                (int)id, mStorageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));
        }

        /// <summary>
        /// Deletes the realizations of one attribute on the listed source objects. The condition
        /// keeps the ids as longs.
        /// </summary>
        void IDataStore.RemoveAttributeRealizations(
            uint orgId,
            RepId repId,
            long attributeId,
            List<long> sourceObjectIds)
        {
            RegisterWritingActivity(orgId, repId);

            AttributeRealizationWriter.DeleteForCondition(
                new FindByAttributeRealizationAttrIdAndSourceIds((int)attributeId, sourceObjectIds),
                mStorageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));
        }

        /// <summary>
        /// Deletes every realization on the listed source objects, whatever attribute each one
        /// belongs to.
        /// </summary>
        void IDataStore.RemoveAllAttributeRealizationsForObjectIds(
            uint orgId,
            RepId repId,
            List<long> sourceObjectIds)
        {
            RegisterWritingActivity(orgId, repId);

            AttributeRealizationWriter.DeleteForCondition(
                new FindByAttributeRealizationSourceIds(sourceObjectIds),
                mStorageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));
        }

        /// <summary>
        /// Deletes a marker and what hangs on it, in this order: the attribute realizations whose
        /// source is the marker, the label row and then its comment.
        /// </summary>
        void IDataStore.DeleteMarkerFull(
            uint orgId,
            RepId repId,
            long mkId)
        {
            RegisterWritingActivity(orgId, repId);

            AttributeRealizationWriter.DeleteForCondition(
                new FindByAttributeRealizationSourceId((int)mkId),
                mStorageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            LabelWriter.DeleteLabel(
                (int)mkId, mStorageFiles.GetRepositoryLabelsFile(orgId, repId));

            CommentWriter.DeleteComment(
                (int)mkId,
                mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(orgId, repId));

            // Clears the whole repository's ACL cache instead of removing one entry, so later
            // lookups reload from storage.
            mAclIdCache.ClearRepositoryCache(orgId, repId);
        }

        /// <summary>
        /// ReviewStore.DeleteReview gets the blob index cache so that it can remove blob-index data
        /// tied to the review, such as comments.
        /// </summary>
        void IDataStore.DeleteReview(
            uint orgId,
            RepId repId,
            long reviewId)
        {
            RegisterWritingActivity(orgId, repId);

            ReviewStore.DeleteReview(
                orgId, repId, (int)reviewId,
                mStorageFiles, mBlobIndexCache);

            mAclIdCache.ClearRepositoryCache(orgId, repId);
        }

        /// <summary>
        /// Removes a single review comment through ReviewStore, which receives the blob index cache
        /// as well. The ACL cache is left untouched here.
        /// </summary>
        void IDataStore.DeleteReviewComment(
            uint orgId,
            RepId repId,
            long reviewCommentId)
        {
            RegisterWritingActivity(orgId, repId);

            ReviewStore.DeleteReviewComment(
                orgId, repId, (int)reviewCommentId,
                mStorageFiles, mBlobIndexCache);
        }

        /// <summary>
        /// Deletes an attribute definition together with every realization of it, selected by
        /// attribute id rather than by source, then its row and its comment.
        /// </summary>
        void IDataStore.DeleteAttributeFull(
            uint orgId,
            RepId repId,
            long attId)
        {
            RegisterWritingActivity(orgId, repId);

            AttributeRealizationWriter.DeleteForCondition(
                new FindByAttributeRealizationAttrId((int)attId),
                mStorageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            AttributeWriter.DeleteAttribute(
                (int)attId, mStorageFiles.GetRepositoryAttributesFile(orgId, repId));

            CommentWriter.DeleteComment(
                (int)attId,
                mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(orgId, repId));

            mAclIdCache.ClearRepositoryCache(orgId, repId);
        }

        /// <summary>
        /// Deletes a branch together with the attribute realizations on it, the reviews that target
        /// it as a Branch, its row and its comment. The related data is removed before the branch
        /// row itself.
        /// </summary>
        void IDataStore.DeleteBranchFull(
            uint orgId,
            RepId repId,
            long brId)
        {
            RegisterWritingActivity(orgId, repId);

            AttributeRealizationWriter.DeleteForCondition(
                new FindByAttributeRealizationSourceId((int)brId),
                mStorageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            ReviewStore.DeleteReviewsForCondition(orgId, repId,
                new FindByReviewTargetId((int)brId, ObjectType.Branch),
                mStorageFiles, mBlobIndexCache);

            BranchWriter.DeleteBranch(
                (int)brId, mStorageFiles.GetRepositoryBranchesFile(orgId, repId));

            CommentWriter.DeleteComment(
                (int)brId,
                mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(orgId, repId));

            mAclIdCache.ClearRepositoryCache(orgId, repId);
        }

        /// <summary>
        /// Moves changesets to dstBranchId through ChangesetStore, then evicts the moved changesets
        /// from the tree cache so that no stale trees stay cached. trId is not used.
        /// </summary>
        void IDataStore.MoveChangeset(
            uint orgId,
            RepId repId,
            ChangesetInfo selectedCset,
            ICollection<long> csetsToMove,
            long srcBranchHead,
            long dstBranchId,
            System.Guid trId)
        {
            RegisterWritingActivity(orgId, repId);

            // The ids are narrowed into a HashSet, which serves both as the move set for
            // ChangesetStore and as the lookup condition when reading the moved rows.
            HashSet<int> checkTreeCache = new HashSet<int>();
            foreach (long cs in csetsToMove)
            {
                checkTreeCache.Add((int)cs);
            }

            ChangesetStore.MoveChangeset(orgId, repId,
                (int)selectedCset.ParentId,
                checkTreeCache,
                (int)selectedCset.BranchId,
                (int)srcBranchHead,
                (int)dstBranchId,
                mStorageFiles);

            RepositoryTreeCache treeCache;
            // When the repository has no tree cache to update, nothing is cached and the move is
            // already complete.
            if (!mTreeCache.TryGetRepositoryTreeCacheToUpdate(orgId, repId, out treeCache))
            {
                return;
            }

            // With a single changeset, its id and root revision are taken from selectedCset, which
            // avoids reading the changesets file.
            if (csetsToMove.Count == 1)
            {
                treeCache.CleanChangeset((int)selectedCset.ChangesetId, (int)selectedCset.RootRevId);
                return;
            }

            // With several changesets, their rows are read back to get each one's ChangesetId and
            // RootRevId. For example, moving three changesets reads three rows and cleans three
            // cache entries.
            var allMovedCsets = ChangesetReader.Read(new FindByChangesetIds(checkTreeCache),
                mStorageFiles.GetRepositoryChangesetsFile(orgId, repId));

            foreach (ChangesetRow cs in allMovedCsets)
            {
                treeCache.CleanChangeset(cs.ChangesetId, cs.RootRevId);
            }
        }

        /// <summary>
        /// Deletes a changeset together with its dependent data through ChangesetStore, which
        /// receives every relevant cache and the blob deleter. The ACL cache is then cleared and
        /// the changeset evicted from the tree cache.
        /// </summary>
        void IDataStore.DeleteChangesetFull(
            uint orgId,
            RepId repId,
            ChangesetInfo csetInfo,
            System.Guid trId)
        {
            RegisterWritingActivity(orgId, repId);

            ChangesetStore.DeleteChangeset(
                orgId,
                repId,
                (int)csetInfo.Id,
                (int)csetInfo.ChangesetId,
                (int)csetInfo.BranchId,
                (int)csetInfo.ParentId,
                mStorageFiles,
                mChildItemIndexCache,
                mRevisionIndexCache,
                mBlobIndexCache,
                mGetBlobReferenceCache,
                mGetWorkspaceGitLfsRevisionsCache,
                mGetWorkspaceUvcsBlobMappingCache,
                mDeleteChangesetFileBlobs);

            mAclIdCache.ClearRepositoryCache(orgId, repId);

            RepositoryTreeCache treeCache;
            if (!mTreeCache.TryGetRepositoryTreeCacheToUpdate(orgId, repId, out treeCache))
            {
                return;
            }

            // The eviction uses the ChangesetId and RootRevId from the caller's ChangesetInfo,
            // because the row itself is gone by now.
            treeCache.CleanChangeset((int)csetInfo.ChangesetId, (int)csetInfo.RootRevId);
        }

        /// <summary>
        /// Changes the revision type of an item's revisions in the revisions data file. The
        /// returned ids let the tree cache be patched in place instead of cleared.
        /// </summary>
        void IDataStore.UpdateRevisionTypeItem(
            uint orgId,
            RepId repId,
            long itemId,
            short revType)
        {
            RegisterWritingActivity(orgId, repId);

            // UpdateType returns the ids of the revisions it changed, and the loop below uses
            // them.
            List<int> affectedRevisions = RevisionWriter.UpdateType(
                new FindByRevisionItemId((int)itemId, true),
                revType,
                mStorageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            RepositoryTreeCache treeCache;
            if (!mTreeCache.TryGetRepositoryTreeCacheToUpdate(orgId, repId, out treeCache))
            {
                return;
            }

            // The short is cast to the enum once, outside the loop. Values with no named member
            // still pass through unchanged.
            var newRevType = (EnumRevisionType)revType;

            foreach (var revId in affectedRevisions)
            {
                treeCache.UpdateRevisionType(revId, newRevType);
            }
        }

        /// <summary>
        /// Replaces the child list of a directory revision, removing the old entries first so the
        /// saved children do not mix with stale ones.
        /// </summary>
        void IDataStore.UpdateChildItemsForRevId(
            uint orgId,
            RepId repId,
            long revId,
            List<ChildItem> childItems)
        {
            RegisterWritingActivity(orgId, repId);

            RemoveDirectoryChildren(orgId, repId, (int)revId);

            BlockDataStore.SaveDirectoryChildren(
                orgId, repId, childItems,
                mStorageFiles, mItemNameCache, mChildItemIndexCache);

            // Unlike the changeset paths, this clears the entire repository tree cache, creating
            // it if needed, rather than cleaning selected changesets.
            mTreeCache.GetRepositoryTreeCache(orgId, repId).Clear();
        }

        /// <summary>
        /// Drops a directory revision's child list and clears the repository tree cache, so that no
        /// cached tree still shows the removed children.
        /// </summary>
        void IDataStore.RemoveDirectoryChildrenData(
            uint orgId,
            RepId repId,
            long dirRevId)
        {
            RegisterWritingActivity(orgId, repId);

            RemoveDirectoryChildren(orgId, repId, (int)dirRevId);

            mTreeCache.GetRepositoryTreeCache(orgId, repId).Clear();
        }

        /// <summary>
        /// Saves a trigger at the level of all repositories. The id comes from the
        /// repositories-wide sequence and the owner SEID from the repositories store, and no
        /// repository activity is registered.
        /// </summary>
        TriggerInfo IDataStore.SaveRepositoriesTrigger(
            uint orgId,
            TriggerInfo obj,
            long aclId)
        {
            obj.Id = mSequences.GetNextRepositoriesObjectId();

            TriggerWriter.Write(
                obj,
                GetRepositoriesSeidId(orgId, obj.Owner),
                (int)aclId,
                mStorageFiles.GetRepositoriesTriggersFile(orgId));

            // Records the trigger's ACL id in the cache so permission checks for it need no
            // reload.
            mAclIdCache.UpdateTriggerAclId(orgId, (int)obj.Id, (int)aclId);

            return obj;
        }

        void IDataStore.UpdateRepositoriesTrigger(
            uint orgId, TriggerInfo obj)
        {
            TriggerWriter.Update(obj,
                mStorageFiles.GetRepositoriesTriggersFile(orgId));
        }

        /// <summary>
        /// Deletes the trigger row and then drops its ACL cache entry, keeping cache and file in
        /// step.
        /// </summary>
        void IDataStore.DeleteRepositoriesTrigger(
            uint orgId,
            TriggerInfo trigger)
        {
            TriggerWriter.DeleteTrigger((int)trigger.Id,
                mStorageFiles.GetRepositoriesTriggersFile(orgId));

            mAclIdCache.RemoveTriggerAclId(orgId, (int)trigger.Id);
        }

        /// <summary>
        /// Saves a replication source, using ObjId -1 to decide between appending a new row and
        /// updating an existing one.
        /// </summary>
        void IDataStore.SaveReplicationSource(
            uint orgId,
            RepId repId,
            ReplicationSource source)
        {
            RegisterWritingActivity(orgId, repId);

            LockedStorageFile repFile = 
                mStorageFiles.GetRepositoryReplicationSourcesFile(orgId, repId);

            if (source.ObjId == -1)
            {
                // The generated id is assigned back to source before writing, so the caller's
                // object carries it afterwards.
                source.ObjId = mSequences.GetNextRepositoryObjectId(orgId, repId);
                ReplicationSourceWriter.Write(source, repFile);
                return;
            }

            ReplicationSourceWriter.Update(source, repFile);
        }

        /// <summary>
        /// Writes a replication log row. The log's TimeStamp is always overwritten with the current
        /// server time, and its ObjId is drawn from the sequence when it is -1.
        /// </summary>
        void IDataStore.SaveReplicationLog(
            uint orgId,
            RepId repId,
            Codice.CM.Data.ReplicationLog log,
            System.Guid trId)
        {
            RegisterWritingActivity(orgId, repId);

            log.ObjId = log.ObjId == -1 ? mSequences.GetNextRepositoryObjectId(orgId, repId) : log.ObjId;
            log.TimeStamp = SystemDateTime.GetDateTime();

            // The row copies the log fields that were just set, narrowing the ids to int.
            // IsPackageReplication comes from bPackage.
            ReplicationLogRow row = new ReplicationLogRow
            {
                Id = (int)log.ObjId,
                OwnerId = mSeidStore.GetOrCreateSeid(orgId, repId, log.Owner, UserCreationControl.Active.Force),
                Timestamp = log.TimeStamp.Ticks,
                ReplicationSourceId = (int)log.FidReplicationSource,
                IsPackageReplication = log.bPackage,
            };

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteReplicationLog(row, trId, mTransactions.Files);
                return;
            }

            ReplicationLogWriter.Write(ref row,
                mStorageFiles.GetRepositoryReplicationLogFile(orgId, repId));
        }

        /// <summary>
        /// Stores a fully built changeset tree in the repository tree cache. Nothing is done when
        /// the tree or its root revision is missing.
        /// </summary>
        void IDataStore.CacheChangesetTree(
            uint orgId,
            RepId repId,
            long csetId,
            TreeNode tree)
        {
            if (tree == null || tree.RevInfo == null)
            {
                return;
            }

            // Activity is registered only after the null checks, and this method writes only to
            // the cache, never to storage files.
            RegisterWritingActivity(orgId, repId);

            RepositoryTreeCache treeCache;
            if (!mTreeCache.TryGetRepositoryTreeCacheToUpdate(orgId, repId, out treeCache))
            {
                return;
            }

            // The changeset's root revision is recorded before the tree is added, linking the
            // cached tree to csetId.
            treeCache.SetChangesetRootRevision((int)csetId, (int)tree.RevInfo.Id);
            treeCache.AddCompleteTree(tree);
        }

        /// <summary>
        /// Returns the revision id linked to an upload id, creating the record when the id is new,
        /// and logs upload activity only for new records.
        /// </summary>
        int IDataStore.GetRevIdOrSaveNewFileToUploadInfo(
            uint orgId,
            RepId repId,
            System.Guid fileToUploadId,
            long utcTimeTicks)
        {
            RegisterWritingActivity(orgId, repId);

            // Id allocation is passed as a delegate rather than a value, which leaves it to the
            // writer whether an id is drawn. It goes through DataQueryFactory instead of
            // mSequences.
            int revId = FileToUploadInfoWriter.GetRevIdOrWriteNew(
                fileToUploadId, utcTimeTicks,
                () => (int)DataQueryFactory.Get().GetNextRepositoryObjectId(orgId, repId),
                mStorageFiles.GetRepositoryFileToUploadInfoFile(orgId, repId), out bool isNew);

            // Upload activity is written with the record's own time, converted by
            // SystemDateTime.GetDateTime, and only when isNew reports that a record was created.
            if (isNew)
                FileToUploadActivityStorage.Write(
                    orgId, repId, SystemDateTime.GetDateTime(utcTimeTicks),
                    CloudConfigFolder.GetFileToUploadActivityFolder());

            return revId;
        }

        /// <summary>
        /// Writes a new upload record for an already known revision id and always logs upload
        /// activity.
        /// </summary>
        void IDataStore.SaveFileToUploadInfo(
            uint orgId,
            RepId repId,
            int newRevId,
            System.Guid fileToUploadId,
            int numSegments,
            long utcTimeTicks)
        {
            RegisterWritingActivity(orgId, repId);

            // The call passes -1 and HashInfo.Empty, so this record starts without a hash.
            // UpdateFileToUploadTotalSizeAndHash later supplies the total size and hash.
            FileToUploadInfoWriter.Write(
                fileToUploadId,
                newRevId,
                numSegments,
                -1,
                HashInfo.Empty,
                utcTimeTicks,
                mStorageFiles.GetRepositoryFileToUploadInfoFile(orgId, repId));

            FileToUploadActivityStorage.Write(
                orgId, repId, SystemDateTime.GetDateTime(utcTimeTicks),
                CloudConfigFolder.GetFileToUploadActivityFolder());
        }

        /// <summary>
        /// Fills in the total size and hash of an upload record, found by its upload id.
        /// </summary>
        void IDataStore.UpdateFileToUploadTotalSizeAndHash(
            uint orgId,
            RepId repId,
            System.Guid fileToUploadId,
            long totalSize,
            HashInfo hash,
            long utcTimeTicks)
        {
            RegisterWritingActivity(orgId, repId);

            FileToUploadInfoWriter.UpdateTotalSizeAndHash(
                fileToUploadId,
                totalSize,
                hash,
                utcTimeTicks,
                mStorageFiles.GetRepositoryFileToUploadInfoFile(orgId, repId));
        }

        /// <summary>
        /// Like UpdateFileToUploadTotalSizeAndHash, but it also rewrites the number of segments.
        /// </summary>
        void IDataStore.UpdateFileToUploadTotalSizeAndSegmentsCountAndHash(
            uint orgId,
            RepId repId,
            System.Guid fileToUploadId,
            long totalSize,
            int numSegments,
            HashInfo hash,
            long utcTimeTicks)
        {
            RegisterWritingActivity(orgId, repId);

            FileToUploadInfoWriter.UpdateTotalSizeAndSegmentsCountAndHash(
                fileToUploadId,
                totalSize,
                numSegments,
                hash,
                utcTimeTicks,
                mStorageFiles.GetRepositoryFileToUploadInfoFile(orgId, repId));
        }

        /// <summary>
        /// Removes the upload records for all the given ids from the repository's file.
        /// </summary>
        void IDataStore.DeleteFilesToUploadInfo(
            uint orgId,
            RepId repId,
            List<System.Guid> fileToUploadIds)
        {
            RegisterWritingActivity(orgId, repId);

            FileToUploadInfoWriter.Delete(
                fileToUploadIds,
                mStorageFiles.GetRepositoryFileToUploadInfoFile(orgId, repId));
        }

        /// <summary>
        /// Flags the given upload records for deletion instead of removing them, unlike
        /// DeleteFilesToUploadInfo.
        /// </summary>
        void IDataStore.MarkFilesToUploadInfoAsToDelete(
            uint orgId,
            RepId repId,
            List<System.Guid> fileToUploadIds)
        {
            RegisterWritingActivity(orgId, repId);

            FileToUploadInfoWriter.MarkToDelete(
                fileToUploadIds,
                mStorageFiles.GetRepositoryFileToUploadInfoFile(orgId, repId));
        }

        /// <summary>
        /// Stores the pairs of objectIds and referencedIds. The writer gets the repository cache as
        /// well, so file and cache are written together.
        /// </summary>
        void IDataStore.SaveBlobReferences(
            uint orgId,
            RepId repId,
            List<int> objectIds,
            List<int> referencedIds)
        {
            RegisterWritingActivity(orgId, repId);

            BlobReferenceWriter.Write(
                objectIds,
                referencedIds,
                mStorageFiles.GetRepositoryBlobReferencesFile(orgId, repId),
                mGetBlobReferenceCache.GetRepositoryCache(orgId, repId));
        }

        /// <summary>
        /// Deletes blob references for the given objects. The method returns at once when the
        /// repository does not use the blob reference cache, and then registers no activity.
        /// </summary>
        void IDataStore.DeleteBlobReferences(
            uint orgId,
            RepId repId,
            HashSet<int> objectIds)
        {
            if (!mGetBlobReferenceCache.UseCacheForRepository(orgId, repId))
            {
                return;
            }

            RegisterWritingActivity(orgId, repId);

            BlobReferenceWriter.Delete(
                objectIds,
                mStorageFiles.GetRepositoryBlobReferencesFile(orgId, repId),
                mGetBlobReferenceCache.GetRepositoryCache(orgId, repId));
        }

        /// <summary>
        /// Stores one comment under an object id. Null and empty comments store nothing, so such an
        /// object has no comment entry.
        /// </summary>
        void StoreSingleComment(uint orgId, RepId repId, int id, string comment)
        {
            if (string.IsNullOrEmpty(comment))
            {
                return;
            }

            // CommentWriter works on parallel lists, so the single id and comment become
            // one-element lists matched by index.
            var comments = new List<string>();
            var ids = new List<int>();
            comments.Add(comment);
            ids.Add(id);

            CommentWriter.WriteComments(
                orgId, repId, ids, comments,
                mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(orgId, repId),
                mStorageFiles);
        }

        /// <summary>
        /// Resolves an owner at the repositories level rather than per repository. Triggers are the
        /// only callers.
        /// </summary>
        int GetRepositoriesSeidId(uint orgId, Codice.CM.Common.SEID owner)
        {
            return mSeidStore.GetOrCreateRepositoriesSeid(
                orgId, owner, UserCreationControl.Active.Force);
        }

        /// <summary>
        /// Removes every child-index entry for a directory revision. The in-memory cache entry is
        /// dropped first, then the entry offsets are found in the index file and deleted.
        /// </summary>
        void RemoveDirectoryChildren(uint orgId, RepId repId, int dirRevId)
        {
            IMemoryMappedStorageFile storageFile =
                mStorageFiles.GetRepositoryChildItemIndexFile(orgId, repId);

            mChildItemIndexCache.GetRepositoryCache(
                orgId, repId).Remove(dirRevId);

            // The reader takes a set of ids, so a one-element set holding dirRevId is built for
            // it.
            List<long> deletedOffsets =
                IdOffsetIndexReader.FindIdOffsetEntryOffsets(
                    new HashSet<int>(new[] { dirRevId }), storageFile);

            ObjectRemover.DeleteMany(deletedOffsets, storageFile);
        }

        /// <summary>
        /// Links an object to the replication log that brought it. Nothing is written when
        /// replicationLogId is -1 or when the log row cannot be found, which its offset of -1
        /// shows.
        /// </summary>
        void MapObjectToReplicationLog(uint orgId, RepId repId, int objId, long replicationLogId)
        {
            if (replicationLogId == -1)
            {
                return;
            }

            long replicationLogOffset = ReplicationLogReader.FindReplicationLogOffset(
                (int)replicationLogId, mStorageFiles.GetRepositoryReplicationLogFile(orgId, repId));
            if (replicationLogOffset == -1)
            {
                return;
            }

            // The mapping stores the log row's offset rather than its id, which is why the offset
            // is looked up first.
            ReplicationLogWriter.WriteReplicationLogMappings(new List<int> { objId }, replicationLogOffset,
                mStorageFiles.GetRepositoryReplicationLogMappingFile(orgId, repId));
        }

        /// <summary>
        /// Reports writing activity for a repository. Since the constructor accepts null, a missing
        /// collaborator makes this a no-op instead of an error.
        /// </summary>
        void RegisterWritingActivity(uint orgId, Codice.CM.Common.RepId repId)
        {
            if (mRegisterWritingActivity == null)
                return;

            mRegisterWritingActivity.For(orgId, repId);
        }

        /// <summary>
        /// Hands out repository object ids. All creates share this sequence, so ids are unique
        /// across object kinds within a repository.
        /// </summary>
        readonly ISequences mSequences;
        readonly StorageFiles mStorageFiles;
        /// <summary>
        /// Decides, through IsExplicitTransactionOnRep, whether a write is queued in the
        /// transaction's Files or goes straight to storage.
        /// </summary>
        readonly ExplicitTransactions mTransactions;
        /// <summary>
        /// Used only for lookups that must not create SEIDs, as in RemoveReviewUser and
        /// UpdateReviewUser. mSeidStore is the path that creates them.
        /// </summary>
        readonly SeidCache mSeidCache;
        readonly SeidStore mSeidStore;
        readonly AclIdCache mAclIdCache;
        readonly ChildItemIndexCache mChildItemIndexCache;
        readonly ItemNameCache mItemNameCache;
        readonly RevisionIndexCache mRevisionIndexCache;
        /// <summary>
        /// Cache over the blob index file, passed with that file whenever comments are written or
        /// deleted.
        /// </summary>
        readonly BlobIndexCache mBlobIndexCache;
        /// <summary>
        /// Repository tree caches. Moves and deletes clean single changesets from them, and
        /// child-list changes clear them entirely.
        /// </summary>
        readonly TreeCache mTreeCache;
        readonly GetWorkspaceGitLfsRevisionsCache mGetWorkspaceGitLfsRevisionsCache;
        readonly GetWorkspaceUvcsBlobMappingCache mGetWorkspaceUvcsBlobMappingCache;
        readonly IDeleteChangesetFileBlobs mDeleteChangesetFileBlobs;
        /// <summary>
        /// May be null. RegisterWritingActivity checks for this before use.
        /// </summary>
        readonly RegisterWritingActivity mRegisterWritingActivity;
        readonly GetBlobReferenceCache mGetBlobReferenceCache;
    }
}
