/*
 * Builds the concrete call-context message objects behind their interfaces: one plain call-context
 * message and three change messages, for transaction, security context and credentials, each
 * returned as a new instance per call.
 */
#pragma warning disable 1591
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
#pragma warning restore 1591
