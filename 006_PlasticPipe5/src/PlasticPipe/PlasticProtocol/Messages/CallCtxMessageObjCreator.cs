/*
 * Factory for empty call-context messages: one full context message and three change messages, for
 * the transaction, the security context and the credentials. Every call builds a new instance. The
 * methods are explicit interface implementations, so callers can only reach them through an
 * ICallCtxMsgObjCreator reference.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CallCtxMessageObjCreator : ICallCtxMsgObjCreator
    {
        ICmCallContextMessage ICallCtxMsgObjCreator.CreateCtxMsg()
        {
            return new CmCallContextMessage();
        }

        ITransactionCtxChange ICallCtxMsgObjCreator.CreateTransCtxChangeMsg()
        {
            return new CmCallContextChangeInCurrentTransactionMessage();
        }

        ISecCtxChange ICallCtxMsgObjCreator.CreateSecurityCtxChangeMsg()
        {
            return new CmCallContextChangeInSecurityCtxMessage();
        }

        ICredsCtxChange ICallCtxMsgObjCreator.CreateCredsCtxChangeMsg()
        {
            return new CmCallContextChangeInCredentialsMessage();
        }
    }
}
