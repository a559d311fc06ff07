/*
 * Serves the trigger methods: create, delete, update, get one, list by type, list all, and run the
 * after-trigger identified by a GUID. ProcessMessage dispatches each method that the stub's range
 * claims to a private method. That method reads the request, notifies that reading is done, and
 * calls the handler with the organization id and the request fields. It also passes the current
 * transaction, user and machine from CmCallContext. Calls that return triggers copy the request's
 * MaxResponseVersion into the response's Version. Calls that return nothing answer with a
 * VoidMessage.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Decodes trigger requests and calls IServerTriggerHandler within the caller's transaction.
    /// The response version is the highest the caller said it reads.
    /// </summary>
    internal class TriggerHandlerStub : IStub
    {
        internal TriggerHandlerStub(IServerTriggerHandler handler,
            IGetOrganizationId getOrganizationId)
        {
            mTriggerHandler = handler;
            mGetOrganizationId = getOrganizationId;
            // Handles looks only at these bounds, so a method inside them is claimed even when
            // ProcessMessage has no case for it.
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.CreateTrigger;
            mMethodRange.End = PlasticMethods.ExecuteAfterTrigger;
        }

        public bool Handles(PlasticMethods method)
        {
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
            switch (method)
            {
                case PlasticMethods.CreateTrigger:
                    return CreateTrigger(reader, finished);

                case PlasticMethods.DeleteTrigger:
                    return DeleteTrigger(reader, finished);

                case PlasticMethods.UpdateTrigger:
                    return UpdateTrigger(reader, finished);

                case PlasticMethods.GetTrigger:
                    return GetTrigger(reader, finished);

                case PlasticMethods.GetTriggerList:
                    return GetTriggerList(reader, finished);

                case PlasticMethods.GetFullTriggerList:
                    return GetFullTriggerList(reader, finished);

                case PlasticMethods.ExecuteAfterTrigger:
                    return ExecuteAfterTrigger(reader, finished);

                default:
                    return null;
            }
        }

        INetworkMessage CreateTrigger(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateTriggerMessage requestMsg = new CreateTriggerMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // Version is set before the handler runs, because it depends only on the request and
            // not on the trigger returned.
            TriggerInfoResponseMessage rspMessage = new TriggerInfoResponseMessage();
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.Trigger = mTriggerHandler.CreateTrigger(
                GetOrgId(),
                requestMsg.Trigger,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage DeleteTrigger(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteTriggerMessage requestMsg = new DeleteTriggerMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // Delete and Update return nothing. The client gets an empty VoidMessage once the
            // handler returns, and an exception from the handler propagates out of ProcessMessage
            // instead.
            mTriggerHandler.DeleteTrigger(
                GetOrgId(),
                requestMsg.Trigger,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage UpdateTrigger(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UpdateTriggerMessage requestMsg = new UpdateTriggerMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mTriggerHandler.UpdateTrigger(
                GetOrgId(),
                requestMsg.Trigger,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage GetTrigger(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetTriggerMessage requestMsg = new GetTriggerMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            TriggerInfoResponseMessage rspMessage = new TriggerInfoResponseMessage();
            rspMessage.Version = requestMsg.MaxResponseVersion;
            // A single trigger is selected by type, subtype, position and repository type.
            rspMessage.Trigger = mTriggerHandler.GetTrigger(
                GetOrgId(),
                requestMsg.TriggerType,
                requestMsg.TriggerSubtype,
                requestMsg.Position,
                requestMsg.RepositoryType,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetTriggerList(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetTriggerListMessage requestMsg = new GetTriggerListMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            TriggerInfoArrayResponseMessage rspMessage = new TriggerInfoArrayResponseMessage();
            rspMessage.Version = requestMsg.MaxResponseVersion;
            // The list filters by type, subtype and repository type, with no position.
            rspMessage.TriggerArray = mTriggerHandler.GetTriggerList(
                GetOrgId(),
                requestMsg.TriggerType,
                requestMsg.TriggerSubtype,
                requestMsg.RepositoryType,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetFullTriggerList(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetFullTriggerListMessage requestMsg = new GetFullTriggerListMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            TriggerInfoArrayResponseMessage rspMessage = new TriggerInfoArrayResponseMessage();
            rspMessage.Version = requestMsg.MaxResponseVersion;
            // The full list filters only by repository type.
            rspMessage.TriggerArray = mTriggerHandler.GetFullTriggerList(
                GetOrgId(),
                requestMsg.RepositoryType,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage ExecuteAfterTrigger(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ExecuteAfterTriggerMessage requestMsg = new ExecuteAfterTriggerMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // The after-trigger to run is identified only by the GUID from the request.
            mTriggerHandler.ExecuteAfterTrigger(
                GetOrgId(),
                requestMsg.GUID,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        uint GetOrgId()
        {
            // The organization named by the current call context becomes the numeric id that every
            // handler call here takes first.
            return mGetOrganizationId.Get(CmCallContext.Current.GetOrganization());
        }

        readonly MethodRange mMethodRange;
        readonly IServerTriggerHandler mTriggerHandler;
        readonly IGetOrganizationId mGetOrganizationId;
    }
}
