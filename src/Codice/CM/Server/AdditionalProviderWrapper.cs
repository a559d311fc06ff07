/*
 * Implements the user-provider interface by forwarding almost every call to the additional
 * provider. The main provider is used in one place only: GetSEIDGroups asks it to turn a SEID into
 * a name, then passes that name to the additional provider. When no additional provider was given,
 * each member returns a neutral value (false, null, an empty string or an empty array) without
 * touching either provider. The lookup members catch any exception, log the message at info level
 * and the stack at debug level, and then return that neutral value. Configuration, refresh,
 * authentication and credential validation let exceptions through to the caller.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server
{
    //This is a special wrapper that allows the old SEIDProvider "pluggable" interface (the one used for LDAP and Active Directory)
    //to continue to work properly.
    //This won't be useful for our cloud and Enterprise SEIDproviders, but just for user mapping.
    //So when we configure both an External UP provider (LDAP or AD one) and our default cloud provider (Linux or AD)
    //we will end up using both of them:
    //- AdditionalProviderWrapper -> CustomProviderProxy -> External UP provider
    //                           |-> Internal UP provider
    //So we are kind of wrapping the former LDAP/AD one (CustomProviderProxy) with the new AdditionalProviderWrapper.
    //When the old code tries to communicate with the ISEIDProvider mechanism (the one used by LDAP and AD providers)
    //the user mapping resolution part gets handled the old way.
    //But once we need to get the groups or retrieve security members we just use our own provider.
    public class AdditionalProviderWrapper : ISEIDProvider
    {
        /// <summary>
        /// Neither argument is checked. A null additional provider is allowed and makes the wrapper
        /// inert, while the main provider is only dereferenced inside GetSEIDGroups.
        /// </summary>
        public AdditionalProviderWrapper(ISEIDProvider mainProvider, ISEIDProvider additionalProvider)
        {
            mMainProvider = mainProvider;
            mAdditionalProvider = additionalProvider;
        }

        /// <summary>
        /// Builds an ordered union: a copy of x, followed by each item of y that is not already
        /// present by Equals. For example, x=[a,b] and y=[b,c,c] gives [a,b,c]. Duplicates already
        /// inside x are kept, and a null on either side counts as empty. Each Contains is a linear
        /// scan, so the cost grows with the product of the two sizes.
        /// </summary>
        public static T[] MergeArrays<T>(IList<T> x, IList<T> y)
        {
            // Copying x means appending items never changes the caller's list.
            List<T> retSet = x != null ? new List<T>(x) : new List<T>();
            if (y == null)
            {
                return retSet.ToArray();
            }

            // Checking against retSet, which grows inside the loop, also drops repeats within y
            // itself, not just items shared with x.
            foreach (T item in y)
            {
                if (!retSet.Contains(item))
                {
                    retSet.Add(item);
                }
            }
            return retSet.ToArray();
        }

        #region ISEIDProvider Members

        /// <summary>
        /// With no additional provider the parameters are dropped silently. Exceptions from
        /// ConfigureProvider are not caught here.
        /// </summary>
        void ISEIDProvider.ConfigureProvider(string parameters)
        {
            if (mAdditionalProvider == null)
            {
                return;
            }

            mAdditionalProvider.ConfigureProvider(parameters);
        }

        /// <summary>
        /// A failure is reported as "not known" instead of an error, so callers cannot tell a
        /// lookup failure from an unknown SEID.
        /// </summary>
        bool ISEIDProvider.IsKnownSeid(SEID seid)
        {
            if (mAdditionalProvider == null)
            {
                return false;
            }

            try
            {
                return mAdditionalProvider.IsKnownSeid(seid);
            }
            catch (Exception ex)
            {
                log.InfoFormat("The additional UP provider returned an exception when asking for a known SEID from {0}: {1}",
                    seid.Data, ex.Message);
                log.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// The incoming SEID is translated through the main provider. A new SEID is built from the
        /// returned name with the same group flag, so the additional provider looks up groups by
        /// name rather than by the caller's original SEID data.
        /// </summary>
        SEID[] ISEIDProvider.GetSEIDGroups(SEID seid)
        {
            if (mAdditionalProvider == null)
            {
                return Array.Empty<SEID>();
            }

            try
            {
                // If mMainProvider.GetNameFromSEID throws, that exception is caught by the same
                // handler below and reported as an additional-provider failure.
                return mAdditionalProvider.GetSEIDGroups(
                    new SEID(mMainProvider.GetNameFromSEID(seid), seid.IsGroup));
            }
            catch (Exception ex)
            {
                log.InfoFormat(
                    "The additional UP provider returned an exception retrieving groups for a SEID {0}: {1}",
                    seid.Data, ex.Message);
                log.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

                return new SEID[0];
            }
        }

        /// <summary>
        /// Returns null both when there is no additional provider and when the lookup throws, so
        /// callers must handle null.
        /// </summary>
        SEID ISEIDProvider.GetSEIDFromName(string name, bool bIsGroup)
        {
            if (mAdditionalProvider == null)
            {
                return null;
            }

            try
            {
                return mAdditionalProvider.GetSEIDFromName(name, bIsGroup);
            }
            catch (Exception ex)
            {
                log.InfoFormat(
                    "The additional UP provider returned an exception retrieving a SEID from name '{0}': {1}",
                    name, ex.Message);
                log.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// An empty string stands for both "no provider" and "lookup failed".
        /// </summary>
        string ISEIDProvider.GetNameFromSEID(SEID seid)
        {
            if (mAdditionalProvider == null)
            {
                return string.Empty;
            }

            try
            {
                return mAdditionalProvider.GetNameFromSEID(seid);
            }
            catch (Exception ex)
            {
                log.InfoFormat(
                    "The additional UP provider returned an exception retrieving the name from SEID '{0}': {1}",
                    seid.Data, ex.Message);
                log.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

                return string.Empty;
            }
        }

        SecurityMember[] ISEIDProvider.GetSecurityMembers(string pattern)
        {
            if (mAdditionalProvider == null)
            {
                return Array.Empty<SecurityMember>();
            }

            try
            {
                return mAdditionalProvider.GetSecurityMembers(pattern);
            }
            catch (Exception ex)
            {
                log.InfoFormat(
                    "The additional UP provider returned an exception retrieving security members after pattern '{0}': {1}",
                    pattern, ex.Message);
                log.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

                return new SecurityMember[0];
            }
        }

        SecurityMember[] ISEIDProvider.GetUsers(string pattern)
        {
            if (mAdditionalProvider == null)
            {
                return Array.Empty<SecurityMember>();
            }

            try
            {
                return mAdditionalProvider.GetUsers(pattern);
            }
            catch (Exception ex)
            {
                log.InfoFormat(
                    "The additional UP provider returned an exception retrieving users after pattern '{0}': {1}",
                    pattern, ex.Message);
                log.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

                return new SecurityMember[0];
            }
        }

        /// <summary>
        /// With no additional provider this returns null, but on an exception it returns an empty
        /// array, so callers can get either.
        /// </summary>
        SecurityMember[] ISEIDProvider.GetGroups(string pattern)
        {
            if (mAdditionalProvider == null)
            {
                return null;
            }

            try
            {
                return mAdditionalProvider.GetGroups(pattern);
            }
            catch (Exception ex)
            {
                log.InfoFormat(
                    "The additional UP provider returned an exception retrieving groups after pattern '{0}': {1}",
                    pattern, ex.Message);
                log.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

                return new SecurityMember[0];
            }
        }

        /// <summary>
        /// Same split as GetGroups: null when there is no additional provider, and an empty array
        /// when the call throws.
        /// </summary>
        SecurityMember[] ISEIDProvider.GetGroupMembers(string name)
        {
            if (mAdditionalProvider == null)
            {
                return null;
            }

            try
            {
                return mAdditionalProvider.GetGroupMembers(name);
            }
            catch (Exception ex)
            {
                log.InfoFormat(
                    "The additional UP provider returned an exception retrieving group members for group '{0}': {1}",
                    name, ex.Message);
                log.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

                return new SecurityMember[0];
            }
        }

        SecurityMember ISEIDProvider.GetSecurityMemberFromName(string name)
        {
            if (mAdditionalProvider == null)
            {
                return null;
            }

            try
            {
                return mAdditionalProvider.GetSecurityMemberFromName(name);
            }
            catch (Exception ex)
            {
                log.InfoFormat(
                    "The additional UP provider returned an exception retrieving a security members from name '{0}': {1}",
                    name, ex.Message);
                log.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

                return null;
            }
        }

        /// <summary>
        /// Unlike the lookups, authentication exceptions are not caught and reach the caller. The
        /// out value is set to null on the no-provider path, so it is always assigned.
        /// </summary>
        bool ISEIDProvider.TryAuthenticateFromToken(string token, out SEID seid)
        {
            if (mAdditionalProvider == null)
            {
                seid = null;
                return false;
            }

            return mAdditionalProvider.TryAuthenticateFromToken(token, out seid);
        }

        bool ISEIDProvider.TryAuthenticateFromUserAndPassword(string user, string password, out SEID seid)
        {
            if (mAdditionalProvider == null)
            {
                seid = null;
                return false;
            }

            return mAdditionalProvider.TryAuthenticateFromUserAndPassword(user, password, out seid);
        }

        /// <summary>
        /// Invalid is the answer when there is no provider to validate against. Exceptions from the
        /// additional provider are not caught.
        /// </summary>
        SecurityManager.Tokens.TokenValidationResult ISEIDProvider.ValidateCredentials(SEID seid)
        {
            if (mAdditionalProvider == null)
            {
                return SecurityManager.Tokens.TokenValidationResult.Invalid;
            }

            return mAdditionalProvider.ValidateCredentials(seid);
        }

        /// <summary>
        /// Any exception while resolving user and password becomes null, the same result as "no
        /// provider", after logging the user name but not the password.
        /// </summary>
        SEID ISEIDProvider.GetSEID(string user, string password, short clientBuildNumber)
        {
            if (mAdditionalProvider == null)
            {
                return null;
            }

            try
            {
                return mAdditionalProvider.GetSEID(user, password, clientBuildNumber);
            }
            catch (Exception ex)
            {
                log.InfoFormat(
                    "The additional UP provider returned an exception retrieving a SEID for name '{0}': {1}",
                    user, ex.Message);
                log.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

                return null;
            }
        }

        /// <summary>
        /// Neither provider is consulted. The result is always a non-group SEID built directly from
        /// the given name, and the expiration argument is not used.
        /// </summary>
        SEID ISEIDProvider.GetSEIDForInternalCall(string name, System.TimeSpan expiration)
        {
            return new SEID(name, false);
        }

        void ISEIDProvider.Refresh()
        {
            if (mAdditionalProvider == null)
            {
                return;
            }

            mAdditionalProvider.Refresh();
        }

        /// <summary>
        /// Stop does nothing and is not forwarded to either provider.
        /// </summary>
        void ISEIDProvider.Stop() { }
        #endregion

        /// <summary>
        /// Read only in GetSEIDGroups, to translate a SEID into a name.
        /// </summary>
        private ISEIDProvider mMainProvider;
        private ISEIDProvider mAdditionalProvider;

        /// <summary>
        /// All messages from this wrapper go to the logger named "LdapProvider".
        /// </summary>
        static readonly Codice.LogWrapper.ILog log = Codice.LogWrapper.LogManager.GetLogger("LdapProvider");
    }
}
