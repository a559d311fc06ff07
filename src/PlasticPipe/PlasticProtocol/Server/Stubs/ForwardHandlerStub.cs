/*
 * Serves the calls that one server instance forwards to another. ProcessMessage picks a private
 * method by the PlasticMethods value. That method reads its request message from the reader, calls
 * Notify and passes the decoded fields to the single IForwardHandler given to the constructor.
 * Operations that return nothing answer with an empty VoidMessage. The Try operations wrap the
 * handler's bool, byte array, changeset info or replication status in a response message. Unlike
 * the other stubs, it reads nothing from CmCallContext and passes no organization, user or
 * machine, so every argument the handler gets comes from the request body.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Server side of the calls one instance of a multi-instance server forwards to another: each
    /// request reuses the message of the operation it forwards and calls IForwardHandler, which runs
    /// it if this instance holds the transaction.
    /// </summary>
    internal class ForwardHandlerStub : IStub
    {
        /// <summary>
        /// Takes the handler that every forwarded call reaches; it is stored in a readonly field,
        /// so the stub keeps the same handler for its whole lifetime.
        /// </summary>
        internal ForwardHandlerStub(IForwardHandler handler)
        {
            mForwardHandler = handler;
            // The range runs from FwdContactServer to FwdTryFinish. A new forwarded method is
            // served only if its value is one the range contains and it also has a case in
            // ProcessMessage.
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.FwdContactServer;
            mMethodRange.End = PlasticMethods.FwdTryFinish;
        }

        public bool Handles(PlasticMethods method)
        {
            // Leaves the decision entirely to MethodRange.Contains; the stub keeps no list of
            // methods of its own.
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// Each method deserializes the whole request, calls Notify, then calls the handler.
        /// A method in the range without a case gets null back.
        /// </summary>
        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // Each case passes the reader and the finished object on unchanged, and the selected
            // method does all the reading of this call's body.
            switch (method)
            {
                case PlasticMethods.FwdContactServer:
                    return FwdContactServer(reader, finished);

                case PlasticMethods.FwdInstallServerCertificate:
                    return FwdInstallServerCertificate(reader, finished);

                case PlasticMethods.FwdSetServerEncryption:
                    return FwdSetServerEncryption(reader, finished);

                case PlasticMethods.FwdTryRepCommitTransaction:
                    return FwdTryRepCommitTransaction(reader, finished);

                case PlasticMethods.FwdTryRepRollbackTransaction:
                    return FwdTryRepRollbackTransaction(reader, finished);

                case PlasticMethods.FwdTryGetChangesetInfoByNumber:
                    return FwdTryGetChangesetInfoByNumber(reader, finished);

                case PlasticMethods.FwdTryExecuteAfterTrigger:
                    return FwdTryExecuteAfterTrigger(reader, finished);

                case PlasticMethods.FwdTryImportPackage:
                    return FwdTryImportPackage(reader, finished);

                case PlasticMethods.FwdTryGetBigPackage:
                    return FwdTryGetBigPackage(reader, finished);

                case PlasticMethods.FwdTrySendBigPackage:
                    return FwdTrySendBigPackage(reader, finished);

                case PlasticMethods.FwdTryReplicationSetObjectData:
                    return FwdTryReplicationSetObjectData(reader, finished);

                case PlasticMethods.FwdTryGetStatus:
                    return FwdTryGetStatus(reader, finished);

                case PlasticMethods.FwdTryCancel:
                    return FwdTryCancel(reader, finished);

                case PlasticMethods.FwdTryFinish:
                    return FwdTryFinish(reader, finished);

                default:
                    // ProcessMessage never calls Handles itself, so any value without a case,
                    // whether inside the range or not, returns null here.
                    return null;
            }
        }

        INetworkMessage FwdContactServer(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // The request body is a single string, which is passed to ContactServer as read.
            StringMessage requestMsg = new StringMessage();
            requestMsg.Deserialize(reader);
            // If Deserialize throws, Notify and the handler call are skipped and the exception
            // leaves ProcessMessage, because nothing here catches it.
            finished.Notify();

            mForwardHandler.ContactServer(
                requestMsg.Str);

            // The reply is built only after the handler returns, so a handler exception means this
            // method produces no reply.
            return new VoidMessage();
        }

        INetworkMessage FwdInstallServerCertificate(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Reuses the request type of the direct InstallServerCertificate call. Only
            // CertificateInfo and AddToStore reach the handler, without the organization and
            // caller that InfoHandlerStub adds.
            InstallServerCertificateMessage requestMsg = new InstallServerCertificateMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mForwardHandler.InstallServerCertificate(
                requestMsg.CertificateInfo,
                requestMsg.AddToStore);

            return new VoidMessage();
        }

        INetworkMessage FwdSetServerEncryption(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Same request type as InfoHandlerStub.SetServerEncryption; Server, Encryption and
            // Password go to the handler as read.
            SetServerEncryptionMessage requestMsg = new SetServerEncryptionMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mForwardHandler.SetServerEncryption(
                requestMsg.Server,
                requestMsg.Encryption,
                requestMsg.Password);

            return new VoidMessage();
        }

        INetworkMessage FwdTryRepCommitTransaction(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Commit, rollback, cancel and finish all send only a GUID in a GuidMessage, so the
            // method id chosen in ProcessMessage is what tells them apart.
            GuidMessage requestMsg = new GuidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BoolResponseMessage rspMessage = new BoolResponseMessage();
            // The handler's bool goes back unchanged in a BoolResponseMessage, and the stub
            // attaches no meaning of its own to true or false.
            rspMessage.Response = mForwardHandler.TryRepCommitTransaction(
                requestMsg.Guid);
            return rspMessage;
        }

        INetworkMessage FwdTryRepRollbackTransaction(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Same GUID-only body as the commit request, sent to TryRepRollbackTransaction
            // instead.
            GuidMessage requestMsg = new GuidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BoolResponseMessage rspMessage = new BoolResponseMessage();
            rspMessage.Response = mForwardHandler.TryRepRollbackTransaction(
                requestMsg.Guid);
            return rspMessage;
        }

        INetworkMessage FwdTryGetChangesetInfoByNumber(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Reuses the changeset-by-number request that ItemHandlerStub also reads. RepId and
            // CsetNumber go to TryGetChangesetInfo without an organization, transaction or caller.
            GetChangesetInfoByCsetNumberMessage requestMsg = new GetChangesetInfoByCsetNumberMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ChangesetInfoResponseMessage rspMessage = new ChangesetInfoResponseMessage();
            // Whatever the handler returns is placed in CsetInfo as is; the stub does not inspect
            // it.
            rspMessage.CsetInfo = mForwardHandler.TryGetChangesetInfo(
                requestMsg.RepId,
                requestMsg.CsetNumber);
            return rspMessage;
        }

        INetworkMessage FwdTryExecuteAfterTrigger(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Only the GUID field of ExecuteAfterTriggerMessage is passed on.
            ExecuteAfterTriggerMessage requestMsg = new ExecuteAfterTriggerMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BoolResponseMessage rspMessage = new BoolResponseMessage();
            rspMessage.Response = mForwardHandler.TryExecuteAfterTrigger(
                requestMsg.GUID);
            return rspMessage;
        }

        INetworkMessage FwdTryImportPackage(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Four request fields are passed in this order: DstRepId, TranslationMode,
            // TranslationTable and Timespan.
            ImportPackageMessage requestMsg = new ImportPackageMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BoolResponseMessage rspMessage = new BoolResponseMessage();
            rspMessage.Response = mForwardHandler.TryImportPackage(
                requestMsg.DstRepId,
                requestMsg.TranslationMode,
                requestMsg.TranslationTable,
                requestMsg.Timespan);
            return rspMessage;
        }

        INetworkMessage FwdTryGetBigPackage(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Guid, Offset and Size are passed to TryGetBigPackage, and the byte array it returns
            // is sent back in a ByteArrayMessage.
            GetPackageMessage requestMsg = new GetPackageMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ByteArrayMessage rspMessage = new ByteArrayMessage();
            rspMessage.ByteArray = mForwardHandler.TryGetBigPackage(
                requestMsg.Guid,
                requestMsg.Offset,
                requestMsg.Size);
            return rspMessage;
        }

        INetworkMessage FwdTrySendBigPackage(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Works in the opposite direction to TryGetBigPackage: the request carries Guid,
            // Offset and Data, and only a bool comes back.
            SendPackageMessage requestMsg = new SendPackageMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BoolResponseMessage rspMessage = new BoolResponseMessage();
            rspMessage.Response = mForwardHandler.TrySendBigPackage(
                requestMsg.Guid,
                requestMsg.Offset,
                requestMsg.Data);
            return rspMessage;
        }

        INetworkMessage FwdTryReplicationSetObjectData(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Guid, RepId, Data and the CheckDataExists flag go to the handler in this order.
            ReplicationSetObjectDataMessage requestMsg = new ReplicationSetObjectDataMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BoolResponseMessage rspMessage = new BoolResponseMessage();
            rspMessage.Response = mForwardHandler.TryReplicationSetObjectData(
                requestMsg.Guid,
                requestMsg.RepId,
                requestMsg.Data,
                requestMsg.CheckDataExists);
            return rspMessage;
        }

        INetworkMessage FwdTryGetStatus(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // The request carries the Guid and a Source value, and both are passed on.
            GetStatusMessage requestMsg = new GetStatusMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // The handler's status object is sent as is in a ReplicationStatusResponseMessage.
            ReplicationStatusResponseMessage rspMessage = new ReplicationStatusResponseMessage();
            rspMessage.ReplicationStatus = mForwardHandler.TryGetStatus(
                requestMsg.Guid,
                requestMsg.Source);
            return rspMessage;
        }

        INetworkMessage FwdTryCancel(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Same GUID-only body as commit and rollback.
            GuidMessage requestMsg = new GuidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BoolResponseMessage rspMessage = new BoolResponseMessage();
            rspMessage.Response = mForwardHandler.TryCancel(
                requestMsg.Guid);
            return rspMessage;
        }

        INetworkMessage FwdTryFinish(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // This is the End of the constructor's range. A forwarded method with a value after it
            // falls outside Handles unless End is moved.
            GuidMessage requestMsg = new GuidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BoolResponseMessage rspMessage = new BoolResponseMessage();
            rspMessage.Response = mForwardHandler.TryFinish(
                requestMsg.Guid);
            return rspMessage;
        }

        /// <summary>
        /// Set once in the constructor and read only by Handles.
        /// </summary>
        readonly MethodRange mMethodRange;
        /// <summary>
        /// Called by every Fwd method once its request has been read.
        /// </summary>
        readonly IForwardHandler mForwardHandler;
    }
}
