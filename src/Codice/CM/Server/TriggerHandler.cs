/*
 * Administers server-side triggers for an organization: creating, updating, deleting and querying
 * them through the data store and query factories, and running deferred "after" triggers. On
 * creation the caller becomes the owner and the trigger gets a position, either the next free one
 * or a requested one that must not already be taken. For server-side types, secrets in web trigger
 * paths are encrypted before storage. InitService registers this instance with the security
 * factory as the trigger owner resolver, which then looks up owners by trigger id through
 * GetOwner, and ExecuteAfterTrigger drains the pending-trigger cache for a transaction and
 * dispatches each entry by its type.
 */
using SMEncryption = Codice.CM.Server;

namespace Codice.CM.Server
{
    public class TriggerHandler :
        IChain,
        Codice.CM.Interfaces.IServerTriggerHandler,
        ICmService,
        SecurityManager.Owner.IGetTriggerOwner
    {
        /// <summary>
        /// Only the first handler offered under the "IServerTriggerHandler" name is kept; later
        /// offers and any other interface name are ignored.
        /// </summary>
        public void Chain(
            object dst,
            string interfaceName)
        {
            if (interfaceName != "IServerTriggerHandler")
                return;

            if (mChained != null)
                return;

            mChained = (Codice.CM.Interfaces.IServerTriggerHandler)dst;
        }

        public void SetGarage(
            ServiceGarage garage)
        {
        }

        /// <summary>
        /// The synchronized attribute plus the flag mean concurrent callers register only once;
        /// ShutdownService clears the flag, so a later InitService registers again.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void InitService()
        {
            if (mbIsInitialized)
                return;

            SecurityManager.SecurityFactory.RegisterGetTriggerOwner(this);
            mbIsInitialized = true;
        }

        public Codice.CM.Common.TriggerInfo CreateTrigger(
            uint orgId,
            Codice.CM.Common.TriggerInfo trigger,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            // The id and owner sent by the caller are overwritten, so whoever creates the trigger
            // becomes its owner.
            trigger.Id = -1;
            trigger.Owner = user;
            // The position is resolved before encryption and storage, so a taken position throws
            // before anything is written.
            trigger.Position = GetTriggerPosition(
                orgId, trigger, trId, user, clientMachine);

            // Client-side trigger types are stored with their path untouched; only server-side web
            // trigger paths are encrypted.
            if (!IsClientSideTrigger(trigger.Type) &&
                Codice.CM.Triggers.TriggerProcess.IsWebTrigger(trigger.Path))
            {
                trigger.Path = SMEncryption.EncryptWebTriggerSecretsInPath.EncryptSecrets(
                    trigger.Path,
                    SMEncryption.WebTriggerEncryptionKey.GetOrCreate,
                    Utils.Buffers.FlexibleBufferPool.Shared);
            }

            // The stored trigger returned by the object creator is what the caller gets back; the
            // log line below reads the input object.
            Common.TriggerInfo result =
                SecurityManager.SecurityFactory.GetObjectCreator().CreateTrigger(
                    orgId, trigger);

            mLog.InfoFormat("Trigger {0} created by {1}",
                trigger.Type.ToString(),
                GetUserName(user));

            return result;
        }

        public void DeleteTrigger(
            uint orgId,
            Codice.CM.Common.TriggerInfo trigger,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            // The stored trigger is found by type, event type, position and repository type, not
            // by id, and replaces the argument, so the data store deletes the record it returned.
            trigger = GetTrigger(
                orgId,
                trigger.Type,
                trigger.EventType,
                trigger.Position,
                trigger.RepositoryType,
                trId,
                user,
                clientMachine);

            if (trigger == null)
                throw new Codice.CM.Common.CmException("TRIGGER_NOT_EXISTS");

            Data.DataStoreFactory.Get().DeleteRepositoriesTrigger(orgId, trigger);
            mLog.Info("Trigger deleted by " + GetUserName(user));
        }

        public void UpdateTrigger(
            uint orgId,
            Codice.CM.Common.TriggerInfo trigger,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            Codice.CM.Common.TriggerInfo existing = GetTrigger(
                orgId,
                trigger.Type,
                trigger.EventType,
                trigger.Position,
                trigger.RepositoryType,
                trId,
                user,
                clientMachine);

            // A different trigger already sitting at the target slot is a conflict. For example,
            // moving id 5 onto a slot held by id 7 throws, while a slot holding id 5 itself, or an
            // empty slot, lets the update go on.
            if (existing != null && existing.Id != trigger.Id)
            {
                throw new Codice.CM.Common.CmException("TRIGGER_INVALID_POSITION",
                    trigger.EventType.ToString(),
                    trigger.Type.ToString());
            }

            if (!IsClientSideTrigger(trigger.Type))
            {
                // A path equal to the one stored at that slot is written back as is. When the slot
                // is empty, existing?.Path is null, so any non-null web path is encrypted.
                if (trigger.Path != (existing?.Path) &&
                    Codice.CM.Triggers.TriggerProcess.IsWebTrigger(trigger.Path))
                {
                    trigger.Path = SMEncryption.EncryptWebTriggerSecretsInPath.EncryptSecrets(
                        trigger.Path,
                        SMEncryption.WebTriggerEncryptionKey.GetOrCreate,
                        Utils.Buffers.FlexibleBufferPool.Shared);
                }
            }

            Data.DataStoreFactory.Get().UpdateRepositoriesTrigger(orgId, trigger);
        }

        public Codice.CM.Common.TriggerInfo GetTriggerById(
            uint orgId,
            long id,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            return Data.DataQueryFactory.Get().GetTrigger(orgId, id);
        }

        public Codice.CM.Common.TriggerInfo GetTrigger(
            uint orgId,
            Codice.CM.Common.EnumTriggerType type,
            Codice.CM.Common.EnumTriggerEventType subtype,
            int position,
            Codice.CM.Common.RepositoryType repositoryType,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            return Data.DataQueryFactory.Get().GetTrigger(
                orgId, type, subtype, position, repositoryType);
        }

        public Codice.CM.Common.TriggerInfo[] GetTriggerList(
            uint orgId,
            Codice.CM.Common.EnumTriggerType type,
            Codice.CM.Common.EnumTriggerEventType subtype,
            Codice.CM.Common.RepositoryType repositoryType,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            return Data.DataQueryFactory.Get().GetTriggers(
                orgId, type, subtype, repositoryType);
        }

        public void ShutdownService()
        {
            mbIsInitialized = false;
        }

        public Codice.CM.Common.TriggerInfo[] GetFullTriggerList(
            uint orgId,
            Codice.CM.Common.RepositoryType repositoryType,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            return Data.DataQueryFactory.Get().GetAllTriggers(orgId, repositoryType);
        }

        /// <summary>
        /// Called by the security layer to find who owns a trigger; returns null when no trigger
        /// has that id.
        /// </summary>
        Codice.CM.Common.SEID SecurityManager.Owner.IGetTriggerOwner.GetOwner(
            uint orgId, SOTTrigger sot)
        {
            Codice.CM.Common.TriggerInfo updatableTrigger =
                Data.DataQueryFactory.Get().GetTrigger(orgId, sot.ObjId);

            return updatableTrigger != null ? updatableTrigger.Owner : null;
        }

        public void ExecuteAfterTrigger(
            uint orgId,
            System.Guid triggerTrId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            // The cache entry is cleaned straight after it is read and before the null check, so a
            // transaction's pending data is consumed once whether or not anything was found.
            System.Collections.IList list = PendingTriggerCache.Get().GetPendingTriggerData(
                triggerTrId);
            PendingTriggerCache.Get().CleanPendingTriggerData(triggerTrId);

            if (list == null)
                return;

            // The after triggers must run outside an explicit transaction, so only the implicit or
            // no-transaction markers are accepted.
            Common.CmAssert.AssertTrue(
                trId.Equals(Common.Constants.IMPLICIT_TRANSACTION)
                || trId.Equals(Common.Constants.NO_TRANSACTION));

            // The method call registered on the current thread is read once and handed to every
            // trigger run below.
            PlasticPipe.Server.PlasticMethodCall methodCall =
                PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread();

            foreach (object data in list)
            {
                // A null entry is logged and skipped so the remaining entries still run.
                if (data == null)
                {
                    mLog.InfoFormat("Trigger for transaction: {0} not found!",
                        triggerTrId.ToString());

                    continue;
                }

                // Add entries run the add-item after triggers; entries of any type other than add
                // or check-in are passed over.
                if (data is TriggerAddData)
                {
                    TriggerAddData addData = (TriggerAddData)data;
                    TriggerManager.RunAddItemAfterTriggers(
                        orgId,
                        addData.RepId,
                        addData.BrId,
                        addData.Items,
                        addData.Comment,
                        user,
                        clientMachine,
                        methodCall);
                }
                else if (data is TriggerCheckInData)
                {
                    TriggerCheckInData checkinData = (TriggerCheckInData)data;
                    // The check-in "after" triggers are queried for each entry, using the
                    // repository type of that entry's repository.
                    TriggerManager.RunCheckInTriggers(
                        orgId,
                        checkinData.RepId,
                        checkinData.BrId,
                        Common.EnumTriggerEventType.after,
                        Data.DataQueryFactory.Get().GetTriggers(
                            orgId,
                            Common.EnumTriggerType.checkin,
                            Common.EnumTriggerEventType.after,
                            Data.RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(
                                orgId, checkinData.RepId)),
                        checkinData.Items,
                        checkinData.CreatedChangesetId,
                        checkinData.Changesets,
                        checkinData.Comment,
                        checkinData.MergeLinks,
                        trId,
                        user,
                        clientMachine,
                        methodCall);
                }
            }
        }

        /// <summary>
        /// A position of zero or less asks for automatic placement. For example, position 0 takes
        /// the next position from the query; position 3 with a trigger already there throws
        /// TRIGGER_INVALID_POSITION; position 3 when free is kept as 3.
        /// </summary>
        int GetTriggerPosition(
            uint orgId,
            Codice.CM.Common.TriggerInfo trigger,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            if (trigger.Position <= 0)
            {
                return Data.DataQueryFactory.Get().GetNextTriggerPosition(
                    orgId, trigger.Type, trigger.EventType, trigger.RepositoryType);
            }

            Codice.CM.Common.TriggerInfo existing = GetTrigger(
                orgId,
                trigger.Type,
                trigger.EventType,
                trigger.Position,
                trigger.RepositoryType,
                trId,
                user,
                clientMachine);

            if (existing != null)
            {
                throw new Codice.CM.Common.CmException("TRIGGER_INVALID_POSITION",
                    trigger.EventType.ToString(), trigger.Type.ToString());
            }

            return trigger.Position;
        }

        /// <summary>
        /// A null user gives an empty name and a user with null Data gives "Unknown", so the log
        /// calls never receive null.
        /// </summary>
        string GetUserName(Codice.CM.Common.SEID user)
        {
            if (user == null)
                return string.Empty;

            if (user.Data == null)
                return "Unknown";

            return user.Data;
        }

        /// <summary>
        /// Five types count as client-side; triggers of these types never have their paths
        /// encrypted by this handler.
        /// </summary>
        static bool IsClientSideTrigger(Codice.CM.Common.EnumTriggerType type)
        {
            return type == Codice.CM.Common.EnumTriggerType.clientcheckout
                || type == Codice.CM.Common.EnumTriggerType.clientcheckin
                || type == Codice.CM.Common.EnumTriggerType.update
                || type == Codice.CM.Common.EnumTriggerType.setselector
                || type == Codice.CM.Common.EnumTriggerType.mkworkspace;
        }

        /// <summary>
        /// Set once by Chain; later offers leave it as it is.
        /// </summary>
        Codice.CM.Interfaces.IServerTriggerHandler mChained;
        bool mbIsInitialized;

        /// <summary>
        /// One static logger named "Trigger", shared by all instances.
        /// </summary>
        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("Trigger");
    }
}
