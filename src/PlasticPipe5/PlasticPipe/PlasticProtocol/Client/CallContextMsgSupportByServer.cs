/*
 * Caches, for each server host and port, the protocol version that server supports for
 * call-context messages and for each kind of change-in-call-context message. The setters record a
 * version and the getters read it back, returning false with version 0 when nothing is recorded
 * for that server or message type. Every read and write happens under one shared lock, so callers
 * on different threads see a consistent pair of dictionaries. Servers with the same host and port
 * share their entries.
 */
using System.Collections.Generic;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Client {
    public class CallContextMsgSupportByServer : ClientTransport.ICallCtxMsgVersionSupportedByServer {
        /// <summary>
        /// Outer key is the host:port string from GetKey. The inner per-message dictionary is
        /// created the first time a version is set for that server.
        /// </summary>
        private Dictionary<string, Dictionary<Messages.ChangeInCallContext, byte>> mChangeMsgSupportedVersions = new Dictionary<string, Dictionary<Messages.ChangeInCallContext, byte>>();
        private Dictionary<string, byte> mCallContextSupportedVersions = new Dictionary<string, byte>();
        private object mLock = new object();

        public CallContextMsgSupportByServer() {
        }

        bool ClientTransport.ICallCtxMsgVersionSupportedByServer.GetChgMsgSupportedVersion(PlasticServer server, Messages.ChangeInCallContext msgType, out byte version) {
            lock (mLock) {
                version = 0;
                Dictionary<PlasticProtocol.Messages.ChangeInCallContext, byte> dict;
                if (!mChangeMsgSupportedVersions.TryGetValue(GetKey(server), out dict))
                    return false;
                // A server can be known while this message type is not, so both lookups must
                // succeed before returning true.
                if (!dict.TryGetValue(msgType, out version))
                    return false;
                return true;
            }
        }

        void ClientTransport.ICallCtxMsgVersionSupportedByServer.SetChgMsgSupportedVersion(PlasticServer server, Messages.ChangeInCallContext msgType, byte version) {
            lock (mLock) {
                Dictionary<PlasticProtocol.Messages.ChangeInCallContext, byte> dict;
                if (!mChangeMsgSupportedVersions.TryGetValue(GetKey(server), out dict)) {
                    dict = new Dictionary<Messages.ChangeInCallContext, byte>();
                    mChangeMsgSupportedVersions.Add(GetKey(server), dict);
                }
                // The indexer overwrites any earlier version for this message type instead of
                // throwing as Add would.
                dict[msgType] = version;
            }
        }

        bool ClientTransport.ICallCtxMsgVersionSupportedByServer.GetCallContextMsgSupportedVersion(PlasticServer server, out byte version) {
            lock (mLock) {
                if (mCallContextSupportedVersions.TryGetValue(GetKey(server), out version))
                    return true;
                version = 0;
                return false;
            }
        }


        void ClientTransport.ICallCtxMsgVersionSupportedByServer.SetCallContextMsgSupportedVersion(PlasticServer server, byte version) {
            lock (mLock) {
                // The indexer replaces any version stored earlier for the same host and port.
                mCallContextSupportedVersions[GetKey(server)] = version;
            }
        }

        private static string GetKey(PlasticServer server) {
            // For example, host "srv" and port 8087 give the key "srv:8087".
            return server.Host + ":" + server.Port;
        }
    }
}
