/*
 * Converts between SEIDs and user or group names through SecurityManager. SEID-to-name results are
 * cached per instance and never evicted.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal class SeidNameResolver : ISeidNameResolver
    {
        public string ResolveSeidName(string orgName, SEID seid)
        {
            if (seid == null)
            {
                return null;
            }

            return ResolveSingleSeidName(orgName, seid);
        }

        /// <summary>
        /// Uses an empty organization name.
        /// </summary>
        public Dictionary<SEID, string> ResolveSeidNames(IEnumerable<SEID> seids)
        {
            return ResolveSeidNames(string.Empty, seids);
        }

        /// <summary>
        /// Distinct keeps a repeated SEID from being added twice, which would make Add throw; null
        /// entries are skipped.
        /// </summary>
        public Dictionary<SEID, string> ResolveSeidNames(string organization, IEnumerable<SEID> seids)
        {
            Dictionary<SEID, string> ret = new Dictionary<SEID, string>();

            foreach (SEID seid in seids.Distinct())
            {
                if (seid == null)
                {
                    continue;
                }

                ret.Add(seid, ResolveSingleSeidName(organization, seid));
            }

            return ret;
        }

        public SEID ResolveSeidFromName(string orgName, string name)
        {
            return ResolveSeidFromName(orgName, name, false);
        }

        /// <summary>
        /// A null or empty name returns null without a lookup; isGroup is passed straight to the
        /// security lookup.
        /// </summary>
        public SEID ResolveSeidFromName(string orgName, string name, bool isGroup)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            return SecurityManager.SecurityFactory.GetUser(orgName).GetSEIDFromName(name, isGroup);
        }

        public SEID ResolveSeidFromName(string name)
        {
            return ResolveSeidFromName(string.Empty, name);
        }

        /// <summary>
        /// The cache is keyed by SEID only, so a name cached under one organization is returned for
        /// any organization asked later.
        /// </summary>
        string ResolveSingleSeidName(string organization, SEID seid)
        {
            string name;

            if (mSeidNameCache.TryGetValue(seid, out name))
            {
                return name;
            }

            name = SecurityManager.SecurityFactory.GetUser(organization).GetNameFromSeid(seid);
            mSeidNameCache.Add(seid, name);
            return name;
        }

        readonly Dictionary<SEID, string> mSeidNameCache = new Dictionary<SEID, string>();
    }
}
