/*
 * Holds one process-wide credential check that runs on every plastic-protocol call. A host
 * installs a delegate, and RunPlasticProto passes it each call's organization, credentials,
 * method, call record and client build. A static flag can switch the check off. Installing a
 * delegate clears that flag, so calling SetAuthPerCallDelegates after DisableAuthPerCall turns the
 * check back on.
 */
using Codice.CM.Common;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.Server
{
    public static class AuthPerCall
    {
        /// <summary>
        /// Check the credentials of every call
        /// </summary>
        /// <param name="organization">Organization in which this method is being called</param>
        /// <param name="credentials">Plastic credentials</param>
        public delegate bool PlasticProtoMethodDelegate(
            string organization, Credentials credentials, PlasticMethods method, PlasticMethodCall methodCall, short clientBuildNumber);

        public static void SetAuthPerCallDelegates(PlasticProtoMethodDelegate plasticProto)
        {
            mPlasticProtoAuth = plasticProto;
            mAuthPerCallDisabled = false;
        }

        public static void DisableAuthPerCall()
        {
            mAuthPerCallDisabled = true;
        }

        public static void EnableAuthPerCall()
        {
            mAuthPerCallDisabled = false;
        }

        internal static bool RunPlasticProto(
            string organization, Credentials credentials, PlasticMethods method, PlasticMethodCall methodCall, short clientBuildNumber)
        {
            // While disabled, this returns false without touching the delegate, so it cannot throw
            // even if no delegate was ever set.
            if (mAuthPerCallDisabled)
                return false;

            // An enabled check with no delegate installed is treated as a setup error, not as a
            // pass or a fail.
            if (mPlasticProtoAuth == null)
                throw new CmException("SERVICE_NOT_INITIALIZED");

            return mPlasticProtoAuth(organization, credentials, method, methodCall, clientBuildNumber);
        }

        static bool mAuthPerCallDisabled;

        static PlasticProtoMethodDelegate mPlasticProtoAuth;
    }
}
