/*
 * Remembers, per server address, which message version the server accepts for the call context and
 * for each kind of call-context change, so the client transport can look it up before sending.
 * Servers are keyed by host and port. Every read and write runs under one lock because callers
 * share the two dictionaries.
 */
using PlasticPipe.PlasticProtocol.Messages;
using System.Collections.Generic;
namespace PlasticPipe.PlasticProtocol.Client
{
    public class CallContextMsgSupportByServer
        : ClientTransport.ICallCtxMsgVersionSupportedByServer
    {
        bool ClientTransport.ICallCtxMsgVersionSupportedByServer
            .GetChgMsgSupportedVersion(
                PlasticServer server, ChangeInCallContext msgType, out byte version)
        {
            // If either the server or the message type is unknown, the method returns false with
            // version 0. The inner TryGetValue also leaves 0 on a miss, so both failures give the
            // same output.
            lock (mLock)
            {
                version = MSG_NOT_SUPPORTED;

                Dictionary<ChangeInCallContext, byte> versionsForServer;
                if (!mChangeMsgSupportedVersions.TryGetValue(GetKey(server), out versionsForServer))
                    return false;

                if (!versionsForServer.TryGetValue(msgType, out version))
                    return false;

                return true;
            }
        }

        void ClientTransport.ICallCtxMsgVersionSupportedByServer
            .SetChgMsgSupportedVersion(
                PlasticServer server, ChangeInCallContext msgType, byte version)
        {
            lock (mLock)
            {
                Dictionary<ChangeInCallContext, byte> versionsForServer;
                // The per-server dictionary is created on first use. Later calls reuse it and only
                // overwrite the entry for msgType.
                if (!mChangeMsgSupportedVersions.TryGetValue(GetKey(server), out versionsForServer))
                {
                    versionsForServer = new Dictionary<ChangeInCallContext, byte>();
                    mChangeMsgSupportedVersions.Add(GetKey(server), versionsForServer);
                }

                versionsForServer[msgType] = version;
            }
        }

        bool ClientTransport.ICallCtxMsgVersionSupportedByServer
            .GetCallContextMsgSupportedVersion(
                PlasticServer server, out byte version)
        {
            lock (mLock)
            {
                if (mCallContextSupportedVersions.TryGetValue(
                        GetKey(server), out version))
                    return true;

                version = MSG_NOT_SUPPORTED;
                return false;
            }
        }

        void ClientTransport.ICallCtxMsgVersionSupportedByServer
            .SetCallContextMsgSupportedVersion(
                PlasticServer server, byte version)
        {
            lock (mLock)
            {
                mCallContextSupportedVersions[GetKey(server)] = version;
            }
        }

        /// <summary>
        /// Two server objects with the same host and port share entries; for example, host srv and
        /// port 8087 both give the key srv:8087.
        /// </summary>
        static string GetKey(PlasticServer server)
        {
            return server.Host + ":" + server.Port;
        }

        Dictionary<string, Dictionary<ChangeInCallContext, byte>>
            mChangeMsgSupportedVersions =
                new Dictionary<string, Dictionary<ChangeInCallContext, byte>>();

        Dictionary<string, byte> mCallContextSupportedVersions =
            new Dictionary<string, byte>();

        object mLock = new object();

        /// <summary>
        /// Value reported through the out parameters when no version is stored for the server or
        /// message type.
        /// </summary>
        const byte MSG_NOT_SUPPORTED = 0;
    }
}
