/*
 * Forwards transaction-bound operations to another server instance. Each method packs its
 * arguments (most often a transaction Guid) into a request message, calls IInvokeMethod.Invoke
 * with the stored PlasticServer and the matching Fwd method id, and returns one field of the
 * response that the call fills. The Try methods return the server's bool, status, bytes or
 * changeset info. ContactServer, SetServerEncryption and InstallServerCertificate expect a
 * VoidMessage and return nothing. Nothing beyond the two injected references is kept, so the calls
 * are independent of each other.
 */
using System;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using PlasticPipe.Certificates;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client side of IForwardHandler: one instance of a multi-instance server asks another to run an
    /// operation on a transaction that instance holds.
    /// </summary>
    public class ForwardHandlerProxy : IForwardHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// The server given here is the instance every forwarded call is sent to.
        /// </summary>
        public ForwardHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// Commit, rollback, cancel and finish all send a bare GuidMessage, so only the method id
        /// tells the server which action to run.
        /// </summary>
        bool IForwardHandler.TryRepCommitTransaction(Guid trId)
        {
            GuidMessage request = new GuidMessage();
            request.Guid = trId;

            BoolResponseMessage response = new BoolResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.FwdTryRepCommitTransaction, request, response);

            return response.Response;
        }

        bool IForwardHandler.TryRepRollbackTransaction(Guid trId)
        {
            GuidMessage request = new GuidMessage();
            request.Guid = trId;

            BoolResponseMessage response = new BoolResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.FwdTryRepRollbackTransaction, request, response);

            return response.Response;
        }

        /// <summary>
        /// The request source travels with the transaction id. The status returned is the one the
        /// server wrote into the response.
        /// </summary>
        ReplicationStatus IForwardHandler.TryGetStatus(Guid trId, ReplicationStatus.RequestSource source)
        {
            GetStatusMessage request = new GetStatusMessage();
            request.Guid = trId;
            request.Source = source;

            ReplicationStatusResponseMessage response = new ReplicationStatusResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.FwdTryGetStatus, request, response);

            return response.ReplicationStatus;
        }

        bool IForwardHandler.TryCancel(Guid trId)
        {
            GuidMessage request = new GuidMessage();
            request.Guid = trId;

            BoolResponseMessage response = new BoolResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.FwdTryCancel, request, response);

            return response.Response;
        }

        /// <summary>
        /// Asks for size bytes starting at offset from the package held under trId, and returns the
        /// array exactly as read from the response.
        /// </summary>
        byte[] IForwardHandler.TryGetBigPackage(Guid trId, long offset, int size)
        {
            GetPackageMessage request = new GetPackageMessage();
            request.Guid = trId;
            request.Offset = offset;
            request.Size = size;

            ByteArrayMessage response = new ByteArrayMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.FwdTryGetBigPackage, request, response);

            return response.ByteArray;
        }

        /// <summary>
        /// Counterpart of TryGetBigPackage: sends data to be placed at offset in the package under
        /// trId and returns the server's bool answer.
        /// </summary>
        bool IForwardHandler.TrySendBigPackage(Guid trId, long offset, byte[] data)
        {
            SendPackageMessage request = new SendPackageMessage();
            request.Guid = trId;
            request.Offset = offset;
            request.Data = data;

            BoolResponseMessage response = new BoolResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.FwdTrySendBigPackage, request, response);

            return response.Response;
        }

        /// <summary>
        /// Unlike the other Try calls, this one carries no transaction id. It names the destination
        /// repository through DstRepId, together with the translation mode, the translation table
        /// and the timespan.
        /// </summary>
        bool IForwardHandler.TryImportPackage(RepId repId, EnumReplicationSEIDTranslationMode translationMode, SEIDTranslationTable translationTable, long timespan)
        {
            ImportPackageMessage request = new ImportPackageMessage();
            request.DstRepId = repId;
            request.TranslationMode = translationMode;
            request.TranslationTable = translationTable;
            request.Timespan = timespan;

            BoolResponseMessage response = new BoolResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.FwdTryImportPackage, request, response);

            return response.Response;
        }

        bool IForwardHandler.TryFinish(Guid tr)
        {
            GuidMessage request = new GuidMessage();
            request.Guid = tr;

            BoolResponseMessage response = new BoolResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.FwdTryFinish, request, response);

            return response.Response;
        }

        /// <summary>
        /// Carries both the transaction and the repository, with bCheckDataExists sent as
        /// CheckDataExists.
        /// </summary>
        bool IForwardHandler.TryReplicationSetObjectData(Guid tr, RepId repId, DataPacket data, bool bCheckDataExists)
        {
            ReplicationSetObjectDataMessage request = new ReplicationSetObjectDataMessage();
            request.Guid = tr;
            request.RepId = repId;
            request.Data = data;
            request.CheckDataExists = bCheckDataExists;

            BoolResponseMessage response = new BoolResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.FwdTryReplicationSetObjectData, request, response);

            return response.Response;
        }

        /// <summary>
        /// Sends only the server name to contact, and returns once the VoidMessage response has
        /// been filled.
        /// </summary>
        void IForwardHandler.ContactServer(string server)
        {
            StringMessage request = new StringMessage();
            request.Str = server;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.FwdContactServer, request, response);
        }

        /// <summary>
        /// The server name, the EnumCompressionType value and the password all travel together in
        /// one request message.
        /// </summary>
        void IForwardHandler.SetServerEncryption(string server, EnumCompressionType encryption, string password)
        {
            SetServerEncryptionMessage request = new SetServerEncryptionMessage();
            request.Server = server;
            request.Encryption = encryption;
            request.Password = password;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.FwdSetServerEncryption, request, response);
        }

        /// <summary>
        /// Sends the certificate info and the addToStore flag. Nothing comes back beyond the
        /// VoidMessage.
        /// </summary>
        void IForwardHandler.InstallServerCertificate(PlasticCertInfo cert, bool addToStore)
        {
            InstallServerCertificateMessage request = new InstallServerCertificateMessage();
            request.CertificateInfo = cert;
            request.AddToStore = addToStore;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.FwdInstallServerCertificate, request, response);
        }

        /// <summary>
        /// Uses its own message type with a GUID field, not the shared GuidMessage.
        /// </summary>
        bool IForwardHandler.TryExecuteAfterTrigger(Guid triggerTrId)
        {
            ExecuteAfterTriggerMessage request = new ExecuteAfterTriggerMessage();
            request.GUID = triggerTrId;

            BoolResponseMessage response = new BoolResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.FwdTryExecuteAfterTrigger, request, response);

            return response.Response;
        }

        /// <summary>
        /// Looks a changeset up by repository and changeset number instead of by transaction,
        /// through FwdTryGetChangesetInfoByNumber.
        /// </summary>
        ChangesetInfo IForwardHandler.TryGetChangesetInfo(RepId repId, long csNumber)
        {
            GetChangesetInfoByCsetNumberMessage request = new GetChangesetInfoByCsetNumberMessage();
            request.RepId = repId;
            request.CsetNumber = csNumber;

            ChangesetInfoResponseMessage response = new ChangesetInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.FwdTryGetChangesetInfoByNumber, request, response);

            return response.CsetInfo;
        }

        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        readonly PlasticServer mServer;
        readonly IInvokeMethod mInvokeMethod;
    }
}
