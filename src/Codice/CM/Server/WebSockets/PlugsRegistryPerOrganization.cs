/*
 * Keeps the connected plugs of each organization as lists of id, type and name entries, keyed by
 * organization id. One lock guards the map and every list. The Plugs view handed out per
 * organization shares the live list and the same lock, so its lookups see later registrations and
 * removals.
 */
using System.Collections.Generic;

namespace Codice.CM.Server.WebSockets
{
    public class PlugsRegistryPerOrganization
    {
        /// <summary>
        /// There is no duplicate check here; ReceiveWebSocketMessageProtocol calls Exist first for
        /// non-trigger types.
        /// </summary>
        public void RegisterPlug(
            uint orgId, string id, ClientType type, string name)
        {
            Plug newClient = new Plug
            {
                Id = id,
                Type = type,
                Name = name
            };

            lock (mLock)
            {
                GetOrganizationPlugs(orgId).Add(newClient);
            }
        }

        /// <summary>
        /// Scans backwards and removes the first match from the end, which is the most recently
        /// added entry with that id, and returns its name. Returns false with a null name when
        /// nothing matches.
        /// </summary>
        public bool TryUnregisterPlug(uint orgId, string id, out string plugName)
        {
            lock (mLock)
            {
                var organizationPlugs = GetOrganizationPlugs(orgId);

                for (int i = organizationPlugs.Count - 1; i >= 0; i--)
                {
                    if (organizationPlugs[i].Id != id)
                        continue;

                    plugName = organizationPlugs[i].Name;
                    organizationPlugs.RemoveAt(i);
                    return true;
                }
            }

            plugName = null;
            return false;
        }

        /// <summary>
        /// Matches type and name with exact string equality, whatever the client id.
        /// </summary>
        public bool Exist(uint orgId, ClientType type, string plugName)
        {
            lock (mLock)
            {
                var organizationPlugs = GetOrganizationPlugs(orgId);

                foreach (Plug plug in organizationPlugs)
                {
                    if (plug.Type == type && plug.Name == plugName)
                        return true;
                }

                return false;
            }
        }

        public Plugs GetPlugsPerOrganization(uint orgId)
        {
            lock (mLock)
            {
                return new Plugs(GetOrganizationPlugs(orgId), mLock);
            }
        }

        /// <summary>
        /// Creates and stores an empty list on first use, even from lookups, so callers must hold
        /// mLock.
        /// </summary>
        List<Plug> GetOrganizationPlugs(uint orgId)
        {
            List<Plug> plugs;
            if (!mPlugs.TryGetValue(orgId, out plugs))
            {
                plugs = new List<Plug>();
                mPlugs.Add(orgId, plugs);
            }

            return plugs;
        }

        readonly object mLock = new object();
        readonly Dictionary<uint, List<Plug>> mPlugs = new Dictionary<uint, List<Plug>>();

        public class Plug
        {
            internal string Id;
            internal ClientType Type;
            internal string Name;
        }

        public class Plugs
        {
            public Plugs(List<Plug> plugs, object locking)
            {
                mPlugs = plugs;
                mLock = locking;
            }

            /// <summary>
            /// Copies the matching ids into a new list under the lock, so the caller can iterate it
            /// while the registry changes. Returns an empty list when nothing matches.
            /// </summary>
            public List<string> GetClientsByTypeAndName(ClientType type, string name)
            {
                List<string> clients = new List<string>();
                lock (mLock)
                {
                    foreach (Plug plug in mPlugs)
                    {
                        if (plug.Type == type && plug.Name == name)
                            clients.Add(plug.Id);
                    }
                }

                return clients;
            }

            readonly object mLock;
            readonly List<Plug> mPlugs;
        }
    }
}
