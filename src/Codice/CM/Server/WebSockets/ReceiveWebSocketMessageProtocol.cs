/*
 * Decides what one received text message means for a connection and applies it. A connection that
 * has not logged in may only send a login. After that, register messages add the client to the
 * trigger or plug registries, replies complete pending server requests by id, and unrecognised
 * actions are errors. Each outcome comes back as a Result; an Error carries a WebSocket close code
 * and reason for the caller to close with.
 */
using System.Net.WebSockets;

namespace Codice.CM.Server.WebSockets
{
    internal static class ReceiveWebSocketMessageProtocol
    {
        internal enum Result
        {
            Authenticated,
            AlreadyAuthenticated,
            Ok,
            Error
        }

        /// <summary>
        /// Code holds a WebSocketCloseStatus value as an int, which the caller casts back when
        /// closing.
        /// </summary>
        internal class Error
        {
            internal Error(int code, string message)
            {
                Code = code;
                Message = message;
            }

            internal readonly int Code;
            internal readonly string Message;
        }

        internal static Result ProcessMessage(
            string id,
            string message,
            TriggersRegistry triggersRegistry,
            PlugsRegistryPerOrganization plugsRegistryPerOrganization,
            RequestResponse requestResponse,
            AuthenticateClient authenticateClient,
            bool bAuthenticated,
            ref uint organizationIdFromLogin,
            out Error error)
        {
            error = null;

            MessageActionType actionType = Messages.GetActionTypeFromMessage(message);

            // This check runs before the switch, so every arm except Login runs only for
            // authenticated connections. A reply or a None message before login is also refused.
            if (!bAuthenticated && actionType != MessageActionType.Login)
            {
                error = new Error(
                    (int)WebSocketCloseStatus.ProtocolError,
                    "first message must be a login message.");

                return Result.Error;
            }

            switch (actionType)
            {
                case MessageActionType.Login:
                {
                    // A second login is ignored rather than re-authenticated, and the organization
                    // id from the first login stays.
                    if (bAuthenticated)
                        return Result.AlreadyAuthenticated;

                    AuthenticateClient.Result authenticationResult = Authenticate(message, authenticateClient);
                    if (!authenticationResult.Succeeded)
                    {
                        error = new Error(
                            (int)WebSocketCloseStatus.ProtocolError,
                            "authentication failed.");

                        return Result.Error;
                    }

                    // Written through ref, so the caller's field holds the organization for later
                    // register and close calls.
                    organizationIdFromLogin = authenticationResult.OrganizationId;

                    return Result.Authenticated;
                }
                case MessageActionType.Register:
                {
                    // Register failures close with InvalidPayloadData, unlike the ProtocolError
                    // used for login failures and unknown actions.
                    if (!Register(organizationIdFromLogin, id, message, triggersRegistry,
                        plugsRegistryPerOrganization, out string errorMessage))
                    {
                        error = new Error(
                            (int)WebSocketCloseStatus.InvalidPayloadData,
                            errorMessage);

                        return Result.Error;
                    }

                    return Result.Ok;
                }
                case MessageActionType.Error:
                {
                    error = new Error(
                        (int)WebSocketCloseStatus.ProtocolError,
                        "unknown action message.");

                    return Result.Error;
                }
                case MessageActionType.Response:
                    // The request is finalized with whatever requestId the reply carries, together
                    // with the full reply text.
                    requestResponse.FinalizeRequest(
                        Messages.GetRequestId(message), message);
                    return Result.Ok;
                // None and any other recognised actions are accepted without effect.
                default:
                    return Result.Ok;
            }
        }

        static AuthenticateClient.Result Authenticate(
            string message, AuthenticateClient authenticateClient)
        {
            AuthenticateClient.Data data = AuthenticateClient.ParseMessage(message);

            return authenticateClient.Authenticate(data);
        }

        /// <summary>
        /// Validates the message first, then rejects a duplicate name for non-trigger types within
        /// the organization, then stores the client. Triggers may share names and go to
        /// TriggersRegistry with their event list and no organization id. For example, a second
        /// NotifierPlug named "mail" in the same organization is rejected, while a second
        /// TriggerPlug named "mail" is accepted.
        /// </summary>
        static bool Register(
            uint orgId,
            string id,
            string message,
            TriggersRegistry triggersRegistry,
            PlugsRegistryPerOrganization plugsRegistryPerOrganization,
            out string errorMessage)
        {
            RegisterClient.Data registerData = RegisterClient.ParseMessage(message);
            if (!RegisterClient.IsValidMessage(registerData))
            {
                errorMessage = "register message is not valid.";
                return false;
            }

            if (registerData.Type != ClientType.TriggerPlug &&
                plugsRegistryPerOrganization.Exist(orgId, registerData.Type, registerData.Name))
            {
                errorMessage = string.Format(
                    "there is a plug already registered with the same name '{0}' and the same type '{1}'",
                    registerData.Name,
                    registerData.Type);
                return false;
            }

            if (registerData.Type == ClientType.TriggerPlug)
            {
                triggersRegistry.RegisterTrigger(id, registerData.Name, registerData.EventList);
            }
            else
            {
                plugsRegistryPerOrganization.RegisterPlug(
                    orgId, id, registerData.Type, registerData.Name);
            }

            errorMessage = string.Empty;
            return true;
        }
    }
}
