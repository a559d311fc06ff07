/*
 * Client-side implementation of ITriggerHandler that sends each trigger operation through
 * IInvokeMethod to the PlasticServer given at construction. Each method except ExecuteAfterTrigger
 * fills a request message and marks it Version = 1 when the repository type is VCS, otherwise
 * leaving the message's default version. It then invokes the matching PlasticMethods id and
 * returns a field of the response, or nothing for VoidMessage replies. GetTrigger alone adds a
 * fallback: when the server rejects the method version and reports no supported version, it
 * resends the same request as version 0.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using PlasticPipe.Client;
using PlasticPipe.PlasticProtocol.Messages;
using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    public class TriggerHandlerProxy : ITriggerHandler, IPlasticProtocolProxy
    {
        public TriggerHandlerProxy(
            PlasticServer server,
            IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        #region ITriggerHandler Members

        /// <summary>
        /// Sends only the given Guid; the VoidMessage response carries no data back.
        /// </summary>
        void ITriggerHandler.ExecuteAfterTrigger(Guid triggerTrId)
        {
            ExecuteAfterTriggerMessage requestMessage = new ExecuteAfterTriggerMessage();
            requestMessage.GUID = triggerTrId;

            VoidMessage responseMessage = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ExecuteAfterTrigger, requestMessage, responseMessage);
        }

        TriggerInfo ITriggerHandler.CreateTrigger(TriggerInfo trigger)
        {
            CreateTriggerMessage requestMessage = new CreateTriggerMessage();
            requestMessage.Trigger = trigger;

            // The version comes from the trigger's own RepositoryType, not from a separate
            // argument as in the list calls.
            if (trigger.RepositoryType == RepositoryType.VCS)
                requestMessage.Version = 1;

            TriggerInfoResponseMessage responseMessage = new TriggerInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateTrigger, requestMessage, responseMessage);

            return responseMessage.Trigger;
        }

        /// <summary>
        /// Follows the same version rule as CreateTrigger; nothing is returned.
        /// </summary>
        void ITriggerHandler.UpdateTrigger(TriggerInfo trigger)
        {
            UpdateTriggerMessage requestMessage = new UpdateTriggerMessage();
            requestMessage.Trigger = trigger;

            if (trigger.RepositoryType == RepositoryType.VCS)
                requestMessage.Version = 1;

            VoidMessage responseMessage = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.UpdateTrigger, requestMessage, responseMessage);
        }

        /// <summary>
        /// The whole TriggerInfo is sent, not just an identifier.
        /// </summary>
        void ITriggerHandler.DeleteTrigger(TriggerInfo trigger)
        {
            DeleteTriggerMessage requestMessage = new DeleteTriggerMessage();
            requestMessage.Trigger = trigger;

            if (trigger.RepositoryType == RepositoryType.VCS)
                requestMessage.Version = 1;

            VoidMessage responseMessage = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.DeleteTrigger, requestMessage, responseMessage);
        }

        TriggerInfo[] ITriggerHandler.GetFullTriggerList(RepositoryType repositoryType)
        {
            GetFullTriggerListMessage requestMessage = new GetFullTriggerListMessage();
            requestMessage.RepositoryType = repositoryType;

            // Checks the message after copying, which gives the same result as checking
            // repositoryType.
            if (requestMessage.RepositoryType == RepositoryType.VCS)
                requestMessage.Version = 1;

            TriggerInfoArrayResponseMessage responseMessage = 
                new TriggerInfoArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetFullTriggerList, requestMessage, responseMessage);

            return responseMessage.TriggerArray;
        }

        /// <summary>
        /// Sends trigger type, event subtype and repository type; the result is the response's
        /// TriggerArray.
        /// </summary>
        TriggerInfo[] ITriggerHandler.GetTriggerList(
            EnumTriggerType type, 
            EnumTriggerEventType subtype, 
            RepositoryType repositoryType)
        {
            GetTriggerListMessage requestMessage = new GetTriggerListMessage();
            requestMessage.TriggerType = type;
            requestMessage.TriggerSubtype = subtype;
            requestMessage.RepositoryType = repositoryType;

            if (repositoryType == RepositoryType.VCS)
                requestMessage.Version = 1;

            TriggerInfoArrayResponseMessage responseMessage = 
                new TriggerInfoArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetTriggerList, requestMessage, responseMessage);

            return responseMessage.TriggerArray;
        }

        /// <summary>
        /// Sends type, subtype, position and repository type, and may send the request twice.
        /// </summary>
        TriggerInfo ITriggerHandler.GetTrigger(
            EnumTriggerType type, 
            EnumTriggerEventType subtype, 
            int position,
            RepositoryType repositoryType)
        {
            GetTriggerMessage requestMessage = new GetTriggerMessage();
            requestMessage.TriggerType = type;
            requestMessage.TriggerSubtype = subtype;
            requestMessage.Position = position;
            requestMessage.RepositoryType = repositoryType;

            if (repositoryType == RepositoryType.VCS)
                requestMessage.Version = 1;

            try
            {
                // Example: a VCS request goes out as version 1; a
                // MethodVersionNotSupportedException with MaxVersionSupported 0 falls through to
                // the retry below, while a reported maximum of 2 or a request version above 1
                // rethrows.
                TriggerInfoResponseMessage response =
                    new TriggerInfoResponseMessage();

                mInvokeMethod.Invoke(
                    mServer, PlasticMethods.GetTrigger, requestMessage, response);

                return response.Trigger;
            }
            catch (MethodVersionNotSupportedException ex)
            {
                //an ex.MaxVersionSupported > 0 is invalid, 0 means old server version
                //do not retry
                if (ex.MaxVersionSupported != 0 ||
                    requestMessage.Version > 1)
                    throw;
            }

            // Reached only when the catch did not rethrow; a fresh response object is used so
            // nothing from the failed attempt is read.
            requestMessage.Version = 0;
            TriggerInfoResponseMessage responseNoVersion =
                new TriggerInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetTrigger, requestMessage, responseNoVersion);

            return responseNoVersion.Trigger;
        }

        #endregion

        #region IPlasticProtocolProxy Members

        /// <summary>
        /// Returns the invoker given at construction.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        #endregion

        /// <summary>
        /// Set once in the constructor and never reassigned in this class.
        /// </summary>
        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;
    }
}
