/*
 * Factory returning the full call-context message or one of the three change messages, so callers
 * need no concrete types.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public interface ICallCtxMsgObjCreator
    {
        ICmCallContextMessage CreateCtxMsg();

        ITransactionCtxChange CreateTransCtxChangeMsg();

        ISecCtxChange CreateSecurityCtxChangeMsg();

        ICredsCtxChange CreateCredsCtxChangeMsg();
    }
}
