/*
 * Keeps the current user's SEID in a process-wide instance. Converts between SEIDs and user or
 * group names through the security layer of the current call's organization, caching each answer
 * in two dictionaries. Get returns null until Initialize runs, and a new Initialize replaces both
 * the instance and its caches. Lookups aimed at another server return nothing.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;


namespace Codice.Client.Common
{
    public class UserInfo
    {
        UserInfo(SEID currentUser)
        {
            mCurrentUser = currentUser;
        }

        public static UserInfo Get()
        {
            return mInstance;
        }

        public static void Initialize(SEID currentUser)
        {
            mInstance = new UserInfo(currentUser);
        }

        //Public methods
        public SEID GetCurrentSEID()
        {
            return mCurrentUser;
        }

        /// <summary>
        /// Works in order: null gives an empty string, then the cache is checked, then the
        /// everybody and owner constants, which are not cached, then the security lookup. A SEID
        /// without a name falls back to its Data string, and that fallback is cached too.
        /// </summary>
        public string GetNameFromSeidOnDefaultServer(SEID seid)
        {
            if (seid == null)
                return string.Empty;

            string name;
            if (mSEIDNameCache.TryGetValue(seid, out name))
                return name;

            if (seid.Equals(SEIDConsts.EVERYBODY_SEID))
                return SEIDConsts.EVERYBODY_SEID_SHORT_NAME;

            if (seid.Equals(SEIDConsts.OWNER_SEID))
                return SEIDConsts.OWNER_SEID_NAME;

            uint currentOrgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                CmCallContext.Current.GetOrganization());

            name = SecurityManager.SecurityFactory.GetUser(currentOrgId).
                GetNameFromSeid(seid);

            if (string.IsNullOrEmpty(name))
                name = seid.Data;

            mSEIDNameCache[seid] = name;

            return name;
        }

        /// <summary>
        /// Resolves only on the server that ServerLocator reports as the same one; any other server
        /// gives null without a lookup.
        /// </summary>
        public SEID GetSeidFromNameOnServer(
            string server, string name, bool bIsGroup)
        {
            if (ServerLocator.Get().IsSameServer(server))
                return GetSeidFromNameOnDefaultServer(name, bIsGroup);

            return null;
        }

        public SEID GetSeidFromNameOnDefaultServer(string name, bool bIsGroup)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            SEID seid;
            if (mNameSEIDCache.TryGetValue(name, out seid))
                return seid;

            if (name.Equals(SEIDConsts.EVERYBODY_SEID_SHORT_NAME))
                return SEIDConsts.EVERYBODY_SEID;

            if (name.Equals(SEIDConsts.OWNER_SEID_NAME))
                return SEIDConsts.OWNER_SEID;

            uint currentOrgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                CmCallContext.Current.GetOrganization());

            seid = SecurityManager.SecurityFactory.GetUser(currentOrgId).
                GetSEIDFromName(name, bIsGroup);

            // The result is cached even when null, so an unknown name is not looked up again. Only
            // a SEID that was found is also cached in the reverse direction.
            mNameSEIDCache[name] = seid;
            if (seid != null)
                mSEIDNameCache[seid] = name;

            return seid;
        }

        internal string GetNameFromSeidOnServer(string server, SEID owner)
        {
            if (ServerLocator.Get().IsSameServer(server))
                return GetNameFromSeidOnDefaultServer(owner);

            return string.Empty;
        }

        /// <summary>
        /// Does nothing, so the caches live until Initialize replaces the instance.
        /// </summary>
        internal static void Reset()
        {
        }

        SEID mCurrentUser;
        static UserInfo mInstance;

        Dictionary<string, SEID> mNameSEIDCache = new Dictionary<string, SEID>();
        Dictionary<SEID, string> mSEIDNameCache = new Dictionary<SEID, string>();
    }
}
