/*
 * Builds a two-way translator between local and remote revision ids by joining them on GUID.
 * Example: local {5 → G1, 6 → G2} and remote {G1 → 90} give local-to-remote {5 → 90} and
 * remote-to-local {90 → 5}, so revision 6 is not on the remote. Ids without a mapping translate to
 * -1.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server.Replication.Hydrate
{
    internal class HydrateObjectIdTranslator
    {
        private Translator mRemoteToLocalTranslator;
        private Translator mLocalToRemoteTranslator;

        private HydrateObjectIdTranslator()
        {
        }

        internal static HydrateObjectIdTranslator Build(
            Dictionary<long, Guid> localRevIdGuidMapping,
            Dictionary<Guid, long> remoteGuidRevIdMapping)
        {
            // Both maps are sized by the remote count, since only GUIDs found on the remote
            // produce entries.
            Dictionary<long, long> idLocalToRemoteMapping = new Dictionary<long, long>(
                remoteGuidRevIdMapping.Count);
            Dictionary<long, long> idRemoteToLocalMapping = new Dictionary<long, long>(
                remoteGuidRevIdMapping.Count);

            foreach (KeyValuePair<long, Guid> entry in localRevIdGuidMapping)
            {
                long remoteRevisionId;
                if (!remoteGuidRevIdMapping.TryGetValue(entry.Value, out remoteRevisionId))
                    continue;

                idLocalToRemoteMapping[entry.Key] = remoteRevisionId;
                // If two local ids share a GUID, the reverse map keeps the one visited last.
                idRemoteToLocalMapping[remoteRevisionId] = entry.Key;
            }

            HydrateObjectIdTranslator result = new HydrateObjectIdTranslator();
            result.mLocalToRemoteTranslator = new Translator(idLocalToRemoteMapping);
            result.mRemoteToLocalTranslator = new Translator(idRemoteToLocalMapping);
            return result;
        }

        internal IObjectTranslator LocalToRemoteIdTranslator
        {
            get { return mLocalToRemoteTranslator; }
        }

        internal IObjectTranslator RemoteToLocalIdTranslator
        {
            get { return mRemoteToLocalTranslator; }
        }

        internal bool IsRevisionOnRemote(long localId)
        {
            return mLocalToRemoteTranslator.ContainsId(localId);
        }

        private class Translator : IObjectTranslator
        {
            private Dictionary<long, long> mMapping;
            internal Translator(Dictionary<long, long> mapping)
            {
                mMapping = mapping;
            }

            internal bool ContainsId(long objId)
            {
                return mMapping.ContainsKey(objId);
            }

            /// <summary>
            /// Explicit interface implementation, so it can be called only through
            /// IObjectTranslator, as the two properties expose it.
            /// </summary>
            long IObjectTranslator.Translate(long objId)
            {
                long trid;
                if (mMapping.TryGetValue(objId, out trid))
                    return trid;

                return -1;
            }
        }   
    }
}
