/*
 * Fetches revision data from a remote repository through IItemHandler and classifies what is
 * missing. Ids are optionally translated first. The fetch runs through RunRemoteCall with
 * credential refresh and an implicit transaction, and the returned packet gets the decryptor and
 * encryptor attached. Requested revisions with no file metadata in the packet are checked again
 * via GetRevisionsInfo. Those the remote does not know raise a CmException. Those that exist but
 * carry no data are only debug-logged, and the packet is still returned.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server.Replication.Data
{
    internal class RemoteDataReader : IReplicationDataReader
    {
        internal RemoteDataReader(
            string remoteOrganization,
            Codice.CM.Common.RepositoryInfo remoteRepInfo,
            string branchName,
            RunRemoteCall.RemoteCredentials remoteCredentials,
            Codice.CM.Common.IDataDecryptor decryptor,
            Codice.CM.Common.IDataEncryptor encryptor,
            IItemHandler itemHandler,
            IObjectTranslator objTranslator)
        {
            mRemoteOrganization = remoteOrganization;
            mRemoteRepInfo = remoteRepInfo;
            mBranchName = branchName;
            mRemoteCredentials = remoteCredentials;
            mDecryptor = decryptor;
            mEncryptor = encryptor;
            mItemHandler = itemHandler;
            mObjTranslator = objTranslator;
        }

        public Codice.CM.Common.Serialization.DataPacket GetObjectData(
            long revId,
            ulong segment)
        {
            // A fresh list is built, so the in-place id translation below does not touch caller
            // data on this path.
            return GetObjectsData(new System.Collections.Generic.List<long> { revId },
                new ulong[] { segment });
        }

        public Codice.CM.Common.Serialization.DataPacket GetObjectsData(
            System.Collections.Generic.List<long> revIds)
        {
            // Every revision is requested from segment 0.
            return GetObjectsData(revIds,
                ArrayBuilder.BuildArray(revIds.Count, (ulong)0));
        }

        Codice.CM.Common.Serialization.DataPacket GetObjectsData(
            System.Collections.Generic.List<long> revIds,
            ulong[] segments)
        {
            // Overwrites the entries of revIds in place. The caller's list on the public
            // GetObjectsData path ends up holding translated ids.
            if (mObjTranslator != null)
                TranslateIds(revIds, mObjTranslator);

            // The array is taken after translation, so the remote call and the missing-data checks
            // both use translated ids.
            long[] revIdsArray = revIds.ToArray();
            Codice.CM.Common.EnumDataType[] types =
                ArrayBuilder.BuildArray(revIds.Count, Codice.CM.Common.EnumDataType.enData);

            Codice.CM.Common.Serialization.DataPacket packet =
                RunRemoteCall.RunAndRefreshCredentials(mRemoteOrganization,
                    mRemoteCredentials, Codice.CM.Common.Constants.IMPLICIT_TRANSACTION,
                    () => mItemHandler.GetObjectsData(
                        mRemoteRepInfo.Id, revIdsArray, types, segments));

            // A null packet is passed on unchanged; GetRevisionsWithoutData then counts every
            // revision as missing.
            if (packet != null)
                packet.SetCryptoInfo(mDecryptor, mEncryptor);

            System.Collections.Generic.HashSet<long> revisionsWithoutData =
                GetRevisionsWithoutData(packet, revIds);

            if (revisionsWithoutData.Count == 0)
                return packet;

            // Also removes the non-existent ids from revisionsWithoutData. The debug log below
            // therefore lists only revisions that exist but lack data.
            System.Collections.Generic.List<long> notExistingRevIds =
                FilterNonExistingRevIds(
                    mRemoteOrganization,
                    mRemoteRepInfo.Id,
                    mRemoteCredentials,
                    revisionsWithoutData,
                    mItemHandler);

            LogRevisionsWithouData(mRemoteRepInfo, mBranchName, revisionsWithoutData);

            // Revisions that exist but have no data are accepted, and the partial packet is
            // returned.
            if (notExistingRevIds.Count == 0)
                return packet;

            LogNotExistingRevisions(mRemoteRepInfo, notExistingRevIds);

            // No branch name means a whole-repository fetch, which has its own message key.
            if (string.IsNullOrEmpty(mBranchName))
            {
                throw new Codice.CM.Common.CmException("FETCH_ALL_DELETED_REVISIONS_ERROR");
            }

            throw new Codice.CM.Common.CmException(
                "FETCH_BR_DELETED_REVISIONS_ERROR", mBranchName);
        }

        /// <summary>
        /// Starts from all requested ids and removes each one that has file metadata in the packet.
        /// For example, a request for {5, 6, 7} answered with metadata for 5 and 7 gives {6}.
        /// Duplicate ids collapse into one.
        /// </summary>
        static System.Collections.Generic.HashSet<long> GetRevisionsWithoutData(
            Codice.CM.Common.Serialization.DataPacket packet,
            System.Collections.Generic.List<long> revIds)
        {
            System.Collections.Generic.HashSet<long> result =
                new System.Collections.Generic.HashSet<long>(revIds);

            if (packet == null)
            {
                return result;
            }

            // The finally block closes the reader even if reading the metadata throws.
            PacketFileReader reader = packet.GetReader();

            try
            {
                foreach (PacketFileReader.FileData data in reader.ReadFileMetadatas())
                {
                    result.Remove(data.objId);
                }

                return result;
            }
            finally
            {
                reader.CloseRead();
            }
        }

        static System.Collections.Generic.List<long> FilterNonExistingRevIds(
            string organization,
            Codice.CM.Common.RepId repId,
            RunRemoteCall.RemoteCredentials credentials,
            System.Collections.Generic.HashSet<long> revIdsWithoutData,
            IItemHandler itemHandler)
        {
            // Copied into a list so that revInfos[i] can be paired with revIds[i]. This relies on
            // the remote returning one entry per id, in the same order.
            System.Collections.Generic.List<long> revIds =
                new System.Collections.Generic.List<long>(revIdsWithoutData);

            System.Collections.Generic.List<Codice.CM.Common.RevisionInfo> revInfos =
                RunRemoteCall.RunAndRefreshCredentials(organization, credentials,
                    Codice.CM.Common.Constants.IMPLICIT_TRANSACTION,
                    () => itemHandler.GetRevisionsInfo(repId, revIds));

            System.Collections.Generic.List<long> notExistingRevIds =
                new System.Collections.Generic.List<long>();

            for (int i = 0; i < revIds.Count; i++)
            {
                // A null entry is read as "this revision does not exist on the remote".
                if (revInfos[i] != null)
                {
                    continue;
                }

                long revId = revIds[i];

                revIdsWithoutData.Remove(revId);
                notExistingRevIds.Add(revId);
            }

            return notExistingRevIds;
        }

        static void TranslateIds(
            System.Collections.Generic.List<long> revIds,
            IObjectTranslator objTranslator)
        {
            for (int i = 0; i < revIds.Count; i++)
                revIds[i] = objTranslator.Translate(revIds[i]);
        }

        static void LogRevisionsWithouData(
            Codice.CM.Common.RepositoryInfo repInfo,
            string branchName,
            System.Collections.Generic.HashSet<long> revIdsWithoutData)
        {
            if (!mLog.IsDebugEnabled())
            {
                return;
            }

            // The repository message leaves {0} unused, so the same four arguments serve both
            // templates.
            string logMsg = string.IsNullOrEmpty(branchName) ?
                "Fetch repository {1}@{2} with source revision {3} without data." :
                "Fetch branch br:{0}@{1}@{2} with source revision {3} without data.";

            // Runs only when debug logging is on, writing one line per revision.
            foreach (long revId in revIdsWithoutData)
            {
                mLog.DebugFormat(logMsg, branchName, repInfo.Name, repInfo.Server, revId);
            }
        }

        static void LogNotExistingRevisions(
            Codice.CM.Common.RepositoryInfo repInfo,
            System.Collections.Generic.List<long> notExistingRevIds)
        {
            // One error line is written per missing revision before the caller throws.
            foreach (long revId in notExistingRevIds)
            {
                mLog.ErrorFormat("Revision {0}@{1}@{2} doesn't exist.",
                    revId, repInfo.Name, repInfo.Server);
            }
        }

        readonly string mRemoteOrganization;
        readonly string mBranchName;
        readonly Codice.CM.Common.RepositoryInfo mRemoteRepInfo;
        readonly RunRemoteCall.RemoteCredentials mRemoteCredentials;
        readonly IItemHandler mItemHandler;
        readonly Codice.CM.Common.IDataDecryptor mDecryptor;
        readonly Codice.CM.Common.IDataEncryptor mEncryptor;
        readonly IObjectTranslator mObjTranslator;
        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
