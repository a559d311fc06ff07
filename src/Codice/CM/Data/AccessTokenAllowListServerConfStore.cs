/*
 * Edits the access-token allow-list kept in the server configuration. Each method reads the
 * current user and group lists, changes them in memory and writes both back through the
 * configuration setters. It then saves the configuration file, except when ServerConf.UnitTesting
 * is set. The clearing call skips the read and simply writes two empty lists.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    internal class AccessTokenAllowListServerConfStore : IAccessTokenAllowListStore
    {
        void IAccessTokenAllowListStore.AddAllowedSeids(uint repId, HashSet<SEID> seids)
        {
            ServerConf conf = ServerConf.Get();

            // Copying into hash sets drops duplicates already present in the configuration, so
            // adding a SEID that is already listed leaves a single copy.
            HashSet<SEID> allowedUsers = conf.GetAccessTokenAllowedUsers().ToHashSet();
            HashSet<SEID> allowedGroups = conf.GetAccessTokenAllowedGroups().ToHashSet();

            foreach (SEID seid in seids)
            {
                // IsGroup alone decides which of the two lists a SEID is added to, so users and
                // groups in one call are sorted independently.
                HashSet<SEID> list = seid.IsGroup ? allowedGroups : allowedUsers;
                list.Add(seid);
            }

            // Both lists are written back even if only one changed. Their order follows hash set
            // enumeration, not the previous configuration order.
            conf.SetAccessTokenAllowedUsers(allowedUsers.ToList());
            conf.SetAccessTokenAllowedGroups(allowedGroups.ToList());

            // The in-memory settings are updated first. The file is written only outside unit
            // tests, so tests can change the configuration without touching disk.
            if (!ServerConf.UnitTesting)
            {
                ServerConfigDataFile.Save(conf.ServerConfigFile, conf.GetServerConfigData());
            }
        }

        void IAccessTokenAllowListStore.RemoveAllowedSeids(uint repId, HashSet<SEID> seids)
        {
            ServerConf conf = ServerConf.Get();

            HashSet<SEID> allowedUsers = conf.GetAccessTokenAllowedUsers().ToHashSet();
            HashSet<SEID> allowedGroups = conf.GetAccessTokenAllowedGroups().ToHashSet();

            foreach (SEID seid in seids)
            {
                HashSet<SEID> list = seid.IsGroup ? allowedGroups : allowedUsers;
                // Removing a SEID that is not listed leaves the set unchanged.
                list.Remove(seid);
            }

            conf.SetAccessTokenAllowedUsers(allowedUsers.ToList());
            conf.SetAccessTokenAllowedGroups(allowedGroups.ToList());

            if (!ServerConf.UnitTesting)
            {
                ServerConfigDataFile.Save(conf.ServerConfigFile, conf.GetServerConfigData());
            }
        }

        void IAccessTokenAllowListStore.RemoveAllAllowedSeids(uint repId)
        {
            ServerConf conf = ServerConf.Get();

            // Clearing writes empty lists rather than null.
            conf.SetAccessTokenAllowedUsers(new List<SEID>());
            conf.SetAccessTokenAllowedGroups(new List<SEID>());

            if (!ServerConf.UnitTesting)
            {
                ServerConfigDataFile.Save(conf.ServerConfigFile, conf.GetServerConfigData());
            }
        }
    }
}
