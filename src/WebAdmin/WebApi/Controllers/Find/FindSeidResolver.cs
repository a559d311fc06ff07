/*
 * Resolves user identities for a find query inside one organization. The current user is simply
 * the SEID given at construction. A user name is turned into a SEID by the server security
 * handler, with the stored organization id. That lookup runs through AuthenticatedCall with the
 * same SEID and method call, so it happens in the context of the caller.
 */
using Codice.CM.Common;
using static Codice.CM.Common.AttributeChecker;
using Codice.CM.Server;

using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.WebApi.Controllers.Find
{
    internal class FindSeidResolver : ISeidResolver
    {
        internal FindSeidResolver(
            uint orgId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            mOrgId = orgId;
            mSeid = seid;
            mMethodCall = methodCall;
        }

        SEID ISeidResolver.GetCurrentUser()
        {
            return mSeid;
        }

        SEID ISeidResolver.GetSEIDFromName(string userName)
        {
            return AuthenticatedCall.Run(
                mSeid,
                mMethodCall,
                delegate
                {
                    return GetSecurityHandler().GetSEIDFromName(mOrgId, userName, false, mSeid,
                        Codice.CM.Common.CmEnvironment.MachineName);
                }
            );
        }

        /// <summary>
        /// The handler is fetched from ServiceGarage by the service name "SecurityHandler" on each
        /// call and cast to the server security interface, so the registered service must implement
        /// it.
        /// </summary>
        static Codice.CM.Interfaces.IServerSecurityHandler GetSecurityHandler()
        {
            return (Codice.CM.Interfaces.IServerSecurityHandler)
                ServiceGarage.Get().FindExternalService("SecurityHandler");
        }

        readonly uint mOrgId;
        readonly SEID mSeid;
        readonly PlasticMethodCall mMethodCall;
    }
}
