/*
 * Declares network messages that each report one kind of change to the call context: transaction,
 * security context or credentials. Each extends ICtxChangeMsg, whose GetType returns the
 * ChangeInCallContext tag. Each has a getter and setter for its payload.
 */
using System;
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public enum ChangeInCallContext : byte
    {
        TransactionChanged = 0,
        SecurityCtxChanged = 1,
        CredentialsChanged = 2
    }

    public interface ICtxChangeMsg : INetworkMessage 
    {
        ChangeInCallContext GetType();

        void SetVersion(byte version);
    }

    public interface ITransactionCtxChange : ICtxChangeMsg
    {
        Guid GetTransactionId();

        void SetTransactionId(Guid trId);
    }

    public interface ISecCtxChange : ICtxChangeMsg
    {
        CmCallContext.SecurityContext GetSecurityCtx();

        string GetImportAuthor();

        /// <summary>
        /// The import author is set together with the security context but read back on its own
        /// through GetImportAuthor.
        /// </summary>
        void SetSecurityCtx(CmCallContext.SecurityContext ctx, string importAuthor);
    }

    public interface ICredsCtxChange : ICtxChangeMsg
    {
        Credentials GetUserCredentials();
        void SetUserCredentials(Credentials creds);
    }
}
