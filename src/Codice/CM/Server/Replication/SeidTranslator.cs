/*
 * Maps source security identifiers to destination SEIDs during replication and supplies owners for
 * replicated objects. Each SEID added is translated once by the configured mode and cached by its
 * source id. The modes are copy, by name, or through a table that falls back to by name. Owner
 * lookups use that cache; for an unknown source id they fall back to the revision's changeset
 * owner or to one cached protection SEID. SetTranslatorForNullOwnerProtection must be called
 * before any revision owner fallback, because that path uses both translators.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Serialization.Replication;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    internal class SeidTranslator
    {
        internal SeidTranslator(
            EnumReplicationSEIDTranslationMode translationMode, SEIDTranslationTable translationTable)
        {
            mTranslationMode = translationMode;
            mTranslationTable = translationTable;
        }

        /// <summary>
        /// A repeated source id overwrites the earlier entry; with an unrecognized mode the stored
        /// value is null.
        /// </summary>
        internal void AddSeid(uint orgId, ReplicatedSEID repSeid)
        {
            mSrcSEIDs[repSeid.Id] = GetTranslatedSEID(orgId, repSeid);
        }

        /// <summary>
        /// Returns the dictionary's live value collection, so later AddSeid calls show up in it.
        /// </summary>
        internal ICollection<SEID> GetDstSeids()
        {
            return mSrcSEIDs.Values;
        }

        /// <summary>
        /// Null marks an unknown source id, and the protected owner methods use it to pick a
        /// fallback.
        /// </summary>
        internal SEID GetDstSeid(long srcSeidId)
        {
            SEID dstSeid;

            if (mSrcSEIDs.TryGetValue(srcSeidId, out dstSeid))
                return dstSeid;

            return null;
        }

        internal void SetTranslatorForNullOwnerProtection(
            ObjectTranslator objTranslator, ChangesetTranslator csetTranslator)
        {
            mObjTranslator = objTranslator;
            mCsetTranslator = csetTranslator;
        }

        internal SEID GetDstProtectedRepObjOwner(long srcSeidId)
        {
            SEID seid = GetDstSeid(srcSeidId);
            if (seid != null)
                return seid;

            return GetFirstSEID();
        }

        internal SEID GetDstProtectedRevisionOwner(long srcSeidId, long revSrcCsetId)
        {
            SEID seid = GetDstSeid(srcSeidId);
            if (seid != null)
                return seid;

            return GetRevisionChangesetOwner(revSrcCsetId);
        }

        SEID GetTranslatedSEID(uint orgId, ReplicatedSEID repSeid)
        {
            return GetTranslatedSEID(orgId, repSeid, mTranslationMode, mTranslationTable);
        }

        /// <summary>
        /// The modes are checked in turn; any other mode value yields null.
        /// </summary>
        static SEID GetTranslatedSEID(
            uint orgId,
            ReplicatedSEID repseid,
            EnumReplicationSEIDTranslationMode mode,
            SEIDTranslationTable translationTable)
        {
            if (mode == EnumReplicationSEIDTranslationMode.estmCopy)
                return TranslateCopy(orgId, repseid);

            if (mode == EnumReplicationSEIDTranslationMode.estmTranslateByName)
                return TranslateByName(orgId, repseid);

            if (mode == EnumReplicationSEIDTranslationMode.estmUseTranslationTable)
                return TranslateByTable(orgId, repseid, translationTable);

            return null;
        }

        /// <summary>
        /// Copy mode prefers a destination SEID resolved by treating the raw SEID data as a name,
        /// and otherwise keeps the source data unchanged.
        /// </summary>
        static SEID TranslateCopy(uint orgId, ReplicatedSEID repseid)
        {
            SEID source = new SEID(repseid.data, repseid.bIsGroup);
            SEID translated = GetSeidFromName(orgId, repseid.data, repseid.bIsGroup);

            if (translated != null)
                return translated;

            return source;
        }

        /// <summary>
        /// When the name has no destination match, a SEID carrying the name as its data is returned
        /// instead of null.
        /// </summary>
        static SEID TranslateByName(uint orgId, ReplicatedSEID repseid)
        {
            SEID translated = GetSeidFromName(orgId, repseid.name, repseid.bIsGroup);

            if (translated != null)
                return translated;

            mLog.InfoFormat("Can't find an equivalent SEID by name for {0}. " +
                "Returning an 'informative' SEID with the name as SEID data", repseid.name);
            return new SEID(repseid.name, repseid.bIsGroup);
        }

        /// <summary>
        /// A missing table returns the copied SEID without trying names. Otherwise only the first
        /// entry whose OldName equals the source name is tried; if its NewName does not resolve,
        /// the loop stops and translation falls back to by name. Example: entries A→B and then A→C
        /// for name A try only B.
        /// </summary>
        static SEID TranslateByTable(uint orgId, ReplicatedSEID repseid, SEIDTranslationTable translationTable)
        {
            SEID source = new SEID(repseid.data, repseid.bIsGroup);

            if (translationTable == null)
            {
                mLog.Info("Trying to translate a SEID by table but table hasn't been specified. " +
                    "Returning 'copied' SEID");
                return source;
            }

            foreach (SEIDTranslationEntry entry in translationTable.Entries)
            {
                if (entry.OldName != repseid.name)
                    continue;

                SEID translated = GetSeidFromName(orgId, entry.NewName, repseid.bIsGroup);

                if (translated != null)
                    return translated;

                mLog.InfoFormat(
                    "The translation for {0} is {1} but can't be resolved on destination", repseid.name, entry.NewName);

                break;
            }

            // fallback on 'Translate By Name'...
            mLog.InfoFormat("Couldn't find a translation for {0}. Trying to translate by name SEID", repseid.name);
            return TranslateByName(orgId, repseid);
        }

        /// <summary>
        /// A null result passes through to the caller's fallback. A failure in the security
        /// provider is logged and rethrown as a new Exception that wraps the original, so it
        /// propagates out of AddSeid.
        /// </summary>
        static SEID GetSeidFromName(uint orgId, string name, bool bIsGroup)
        {
            try
            {
                return SecurityManager.SecurityFactory.GetSeidFromName(orgId, name, bIsGroup);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("The {0} '{1}' cannot be translated. Error: {2}", bIsGroup ? "group" : "user", name, e.Message);
                mLog.DebugFormat(
                    "The seid '{0}' cannot be translated because the security provider cannot resolve it. Error: {1}{2}{3}",
                    name, e.Message, Environment.NewLine, e.StackTrace);

                string message = string.Format(
                    "The replication operation can't continue, the {0} '{1}' cannot be translated. " +
                    "Check the server log for more information. Error: '{2}'",
                    bIsGroup ? "group" : "user", name, e.Message);

                throw new Exception(message, e);
            }
        }

        /// <summary>
        /// Maps the revision's source changeset to its source object, then translates that object's
        /// owner; a null object or an unknown owner falls back to the protection SEID.
        /// </summary>
        SEID GetRevisionChangesetOwner(long srcCseId)
        {
            mLog.ErrorFormat("It cannot resolve the revision owner. It will use the changeset owner (srcCsetId:{0})", srcCseId);

            long srcObjectId = mCsetTranslator.GetSourceObjectIdChangesetId(srcCseId);

            ReplicatedObjectInfoPusher srcCsetParent = mObjTranslator.GetSrcObj(srcObjectId);
            if (PusherObjectOperator.IsNull(ref srcCsetParent))
                return GetFirstSEID();

            SEID seid = GetDstSeid(srcCsetParent.seidId);
            return seid == null ? GetFirstSEID() : seid;
        }

        /// <summary>
        /// The first value the dictionary enumerates is cached on first use, so later additions
        /// never change the protection SEID once it is chosen. Dictionary enumeration order is not
        /// guaranteed to follow insertion.
        /// </summary>
        SEID GetFirstSEID()
        {
            if (mProtectionSEID != null)
                return mProtectionSEID;

            if (mSrcSEIDs == null || mSrcSEIDs.Count == 0)
                return null;

            List<SEID> seids = new List<SEID>(mSrcSEIDs.Values);

            mProtectionSEID = seids[0];
            return mProtectionSEID;
        }

        readonly EnumReplicationSEIDTranslationMode mTranslationMode;
        readonly SEIDTranslationTable mTranslationTable;

        Dictionary<long, SEID> mSrcSEIDs = new Dictionary<long, SEID>();
        SEID mProtectionSEID;

        ObjectTranslator mObjTranslator;
        ChangesetTranslator mCsetTranslator;

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
