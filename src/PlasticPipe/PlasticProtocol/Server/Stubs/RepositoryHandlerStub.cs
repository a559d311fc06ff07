/*
 * Turns each repository request read from the wire into one call on the repository handler and
 * wraps the result in a response message. Handles tells the dispatcher whether a method falls
 * inside this stub's range, and ProcessMessage then picks one private method per request. Each of
 * those builds its request message, fills it from the reader, reports the read as finished, and
 * then calls the handler. The handler gets the organization id from GetOrgId plus the user and
 * machine from the call context. Calls with a result put it in a typed response; calls without one
 * answer with an empty VoidMessage.
 */
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Decodes repository requests and calls IServerRepositoryHandler. The organization id,
    /// user and machine come from CmCallContext.Current for the calling thread.
    /// </summary>
    internal class RepositoryHandlerStub : IStub
    {
        /// <summary>
        /// Stores the handler and the organization resolver that every request uses, and fixes the
        /// method range once. Begin and End are enum members, so the set Handles accepts depends on
        /// how MethodRange.Contains compares them and on their place in PlasticMethods, not on the
        /// cases listed in ProcessMessage.
        /// </summary>
        internal RepositoryHandlerStub(IServerRepositoryHandler handler,
            IGetOrganizationId getOrganizationId)
        {
            mRepositoryHandler = handler;
            mGetOrganizationId = getOrganizationId;
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.CheckRepositoryExists;
            mMethodRange.End = PlasticMethods.SetRepositoryHashingAlgorithm;
        }

        /// <summary>
        /// Answers from the range bounds alone. A method inside the range that the switch below
        /// does not list is still claimed by this stub, and ProcessMessage then returns null for
        /// it.
        /// </summary>
        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// On entry the reader is positioned at the request body, and each case consumes it. A new
        /// repository method needs both a case here and a range that covers it; otherwise it is
        /// either never routed here or answered with null.
        /// </summary>
        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            switch (method)
            {
                case PlasticMethods.CreateRepository:
                    return CreateRepository(reader, finished);

                case PlasticMethods.AddRepository:
                    return AddRepository(reader, finished);

                case PlasticMethods.DeleteRepository:
                    return DeleteRepository(reader, finished);

                case PlasticMethods.RenameRepository:
                    return RenameRepository(reader, finished);

                case PlasticMethods.GetRepositoryList:
                    return GetRepositoryList(reader, finished);

                case PlasticMethods.GetRepositoryInfoByRepId:
                    return GetRepositoryInfoByRepId(reader, finished);

                case PlasticMethods.GetRepositoryInfoByName:
                    return GetRepositoryInfoByName(reader, finished);

                case PlasticMethods.GetRepositoryInfoByGuid:
                    return GetRepositoryInfoByGuid(reader, finished);

                case PlasticMethods.RepCommitTransaction:
                    return RepCommitTransaction(reader, finished);

                case PlasticMethods.RepRollbackTransaction:
                    return RepRollbackTransaction(reader, finished);

                case PlasticMethods.GetRepositoryServerInfo:
                    return GetRepositoryServerInfo(reader, finished);

                case PlasticMethods.CheckRepositoryServerDB:
                    return CheckRepositoryServerDB(reader, finished);

                case PlasticMethods.CheckRepositoryDB:
                    return CheckRepositoryDB(reader, finished);

                case PlasticMethods.CheckConnection:
                    return CheckConnection(reader, finished);

                case PlasticMethods.GetWorkingMode:
                    return GetWorkingMode(reader, finished);

                case PlasticMethods.CheckConnectionToRepository:
                    return CheckConnectionToRepository(reader, finished);

                case PlasticMethods.GetRepositoryHashingAlgorithm:
                    return GetRepositoryHashingAlgorithm(reader, finished);

                case PlasticMethods.SetRepositoryHashingAlgorithm:
                    return SetRepositoryHashingAlgorithm(reader, finished);

                // Reached for any method without a case. On this path nothing is read from reader
                // and Notify is never called.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Every method keeps the same order: deserialize the whole request, call Notify, then
        /// call the handler. Nothing reads from reader after Notify.
        /// </summary>
        INetworkMessage CreateRepository(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateRepositoryMessage requestMsg = new CreateRepositoryMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            RepositoryInfoResponseMessage rspMessage = new RepositoryInfoResponseMessage();
            // C# evaluates arguments left to right, so the organization lookup in GetOrgId runs
            // before author, user and machine are read from the context. Among these requests,
            // only CreateRepository and AddRepository also pass the author.
            rspMessage.RepInfo = mRepositoryHandler.CreateRepository(
                GetOrgId(),
                requestMsg.RepName,
                requestMsg.Type,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            // The response carries whatever RepositoryInfo the handler returned; the stub does not
            // inspect it.
            return rspMessage;
        }

        INetworkMessage AddRepository(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            AddRepositoryMessage requestMsg = new AddRepositoryMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // Passes the repository database named in the request together with the name to
            // register it under. Nothing from this handler call is sent back, so the client only
            // learns that the call completed.
            mRepositoryHandler.AddRepository(
                GetOrgId(),
                requestMsg.RepositoryDb,
                requestMsg.RepName,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            // Returning an empty VoidMessage means the handler returned normally. A handler
            // exception is not caught here, so it propagates out of ProcessMessage instead.
            return new VoidMessage();
        }

        INetworkMessage DeleteRepository(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteRepositoryMessage requestMsg = new DeleteRepositoryMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // The repository is identified by RepId alone; the stub does no name lookup or
            // existence check before delegating.
            mRepositoryHandler.DeleteRepository(
                GetOrgId(),
                requestMsg.RepId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return new VoidMessage();
        }

        INetworkMessage RenameRepository(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RenameRepositoryMessage requestMsg = new RenameRepositoryMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // The RepId and the new name are forwarded exactly as read; any validation of the name
            // is left to the handler.
            mRepositoryHandler.RenameRepository(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.NewName,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return new VoidMessage();
        }

        /// <summary>
        /// The request carries no type, so the list is of VCS repositories, as for other requests
        /// whose sender does not send a repository type.
        /// </summary>
        INetworkMessage GetRepositoryList(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // The request has no fields, but a VoidMessage is still deserialized so this request
            // is read and Notify is called in the same order as requests that do have fields.
            VoidMessage requestMsg = new VoidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            RepositoryListInfoResponseMessage rspMessage = new RepositoryListInfoResponseMessage();
            // RepositoryType.VCS is a constant here, so this method cannot list repositories of
            // any other type.
            rspMessage.RepInfoArray = mRepositoryHandler.GetRepositoryList(
                GetOrgId(),
                RepositoryType.VCS,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetRepositoryInfoByRepId(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRepositoryInfoByRepIdMessage requestMsg = new GetRepositoryInfoByRepIdMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            RepositoryInfoResponseMessage rspMessage = new RepositoryInfoResponseMessage();
            // The three GetRepositoryInfoBy* methods share one handler name and one response type.
            // C# overload resolution picks the handler overload from the static type of the key
            // argument: RepId here, RepName and RepGuid below.
            rspMessage.RepInfo = mRepositoryHandler.GetRepositoryInfo(
                GetOrgId(),
                requestMsg.RepId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetRepositoryInfoByName(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRepositoryInfoByNameMessage requestMsg = new GetRepositoryInfoByNameMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            RepositoryInfoResponseMessage rspMessage = new RepositoryInfoResponseMessage();
            // Same overload group as GetRepositoryInfoByRepId, selected here by the name argument
            // read from the request.
            rspMessage.RepInfo = mRepositoryHandler.GetRepositoryInfo(
                GetOrgId(),
                requestMsg.RepName,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetRepositoryInfoByGuid(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRepositoryInfoByGuidMessage requestMsg = new GetRepositoryInfoByGuidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            RepositoryInfoResponseMessage rspMessage = new RepositoryInfoResponseMessage();
            // Same overload group again, selected by the GUID argument. The response shape matches
            // the other two lookups, so a client reads it the same way.
            rspMessage.RepInfo = mRepositoryHandler.GetRepositoryInfo(
                GetOrgId(),
                requestMsg.RepGuid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage RepCommitTransaction(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RepCommitTransactionMessage requestMsg = new RepCommitTransactionMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // The transaction id comes from the request body. The review stub, by contrast, takes
            // its transaction from the call context.
            mRepositoryHandler.RepCommitTransaction(
                GetOrgId(),
                requestMsg.TrId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return new VoidMessage();
        }

        INetworkMessage RepRollbackTransaction(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RepRollbackTransactionMessage requestMsg = new RepRollbackTransactionMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // Uses the same TrId-from-request pattern as the commit above. Both commit and
            // rollback answer with an empty VoidMessage.
            mRepositoryHandler.RepRollbackTransaction(
                GetOrgId(),
                requestMsg.TrId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return new VoidMessage();
        }

        INetworkMessage GetRepositoryServerInfo(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage requestMsg = new VoidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            RepositoryServerInfoResponseMessage rspMessage =
                new RepositoryServerInfoResponseMessage();
            // Server-wide information, scoped only by organization, user and machine; no
            // repository key is read from the request.
            rspMessage.RepServerInfo = mRepositoryHandler.GetRepositoryServerInfo(
                GetOrgId(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage CheckRepositoryServerDB(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage requestMsg = new VoidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            DbErrorListResponseMessage rspMessage = new DbErrorListResponseMessage();
            // Both database checks return an error list in a DbErrorListResponseMessage. This one
            // is scoped to the organization, while CheckRepositoryDB below adds a RepId.
            rspMessage.ErrorList = mRepositoryHandler.CheckRepositoryServerDB(
                GetOrgId(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage CheckRepositoryDB(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CheckRepositoryDbMessage requestMsg = new CheckRepositoryDbMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            DbErrorListResponseMessage rspMessage = new DbErrorListResponseMessage();
            rspMessage.ErrorList = mRepositoryHandler.CheckRepositoryDB(
                GetOrgId(),
                requestMsg.RepId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage CheckConnection(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage requestMsg = new VoidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BoolResponseMessage rspMessage = new BoolResponseMessage();
            // Calls the CheckConnection overload without a repository name.
            // CheckConnectionToRepository below calls the overload that adds RepName, and both
            // reply in a BoolResponseMessage.
            rspMessage.Response = mRepositoryHandler.CheckConnection(
                GetOrgId(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetWorkingMode(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage requestMsg = new VoidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SEIDWorkingModeResponseMessage rspMessage = new SEIDWorkingModeResponseMessage();
            // The handler's working-mode value is placed unchanged in
            // SEIDWorkingModeResponseMessage.
            rspMessage.SEIDWorkingMode = mRepositoryHandler.GetWorkingMode(
                GetOrgId(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage CheckConnectionToRepository(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CheckConnectionToRepositoryMessage requestMsg =
                new CheckConnectionToRepositoryMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BoolResponseMessage rspMessage = new BoolResponseMessage();
            // Same handler method name as CheckConnection above; the extra RepName argument
            // selects the overload that targets a single repository.
            rspMessage.Response = mRepositoryHandler.CheckConnection(
                GetOrgId(),
                requestMsg.RepName,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetRepositoryHashingAlgorithm(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRepositoryHashingAlgorithmMessage requestMsg =
                new GetRepositoryHashingAlgorithmMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            HashAlgorithmTypeResponseMessage rspMessage = new HashAlgorithmTypeResponseMessage();
            // Reads the algorithm for the repository given by RepId and returns it in
            // HashAlgorithmTypeResponseMessage.
            rspMessage.HashAlgorithm = mRepositoryHandler.GetRepositoryHashingAlgorithm(
                GetOrgId(),
                requestMsg.RepId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage SetRepositoryHashingAlgorithm(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SetRepositoryHashingAlgorithmMessage requestMsg =
                new SetRepositoryHashingAlgorithmMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // Sets the algorithm from the request for the repository given by RepId; the client
            // gets only a VoidMessage back.
            mRepositoryHandler.SetRepositoryHashingAlgorithm(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.HashAlgorithm,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return new VoidMessage();
        }

        /// <summary>
        /// Maps the organization in the current call context to its numeric id through the injected
        /// resolver. Nothing is cached in the stub, so each request triggers exactly one lookup.
        /// </summary>
        uint GetOrgId()
        {
            return mGetOrganizationId.Get(CmCallContext.Current.GetOrganization());
        }

        /// <summary>
        /// All three fields are readonly and are assigned only in the constructor.
        /// </summary>
        readonly MethodRange mMethodRange;
        readonly IServerRepositoryHandler mRepositoryHandler;
        readonly IGetOrganizationId mGetOrganizationId;
    }
}
