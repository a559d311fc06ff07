/*
 * Permission layer over another IServerLinkHandler, keeping only the first one stored by Chain.
 * Each query calls CheckAllowedOperationOnRepository and checks link permissions through
 * CheckLinkPermission, then forwards to the chained handler. With no chained handler, queries
 * return null. Init and shutdown are passed on when the chained handler is an ICmService.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.CM.Server
{
    public class SecuredLinkHandler : IChain, IServerLinkHandler, ICmService
    {
        public void Chain(object dst, string interfaceName)
        {
            if (interfaceName != "IServerLinkHandler")
                return;

            if (mChained != null)
                return;

            mChained = (IServerLinkHandler)dst;
        }

        /// <summary>
        /// Returns quietly when the organization's permission checker grants the permission on the
        /// link object; otherwise it calls ThrowSecurityAclException with the permission name.
        /// </summary>
        void CheckLinkPermission(
            uint orgId,
			RepId repId,
            long linkId,
            Permissions permission,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (SecurityManager.SecurityFactory
                .GetCheckPermission(orgId).CheckRepObjectPermission(
					orgId, repId, linkId, permission, ObjectType.Link, trId, user, clientMachine))
                return;

            SecurityManager.SecurityHandler.ThrowSecurityAclException(repId, linkId, permission.ToString());
        }

        public void InitService()
        {
            if (mChained is ICmService)
                ((ICmService)mChained).InitService();
        }

        public void ShutdownService()
        {
            if (mChained is ICmService)
                ((ICmService)mChained).ShutdownService();
        }

        public LinkInfo GetLinkInfo(
            uint orgId, RepId repId,
            long linkId, Guid trId,
            SEID user, string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            // By id the permission is checked before the chained lookup, so it runs even when no
            // chained handler is set.
            CheckLinkPermission(orgId, repId,
                linkId, Permissions.read, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetLinkInfo(orgId, repId, linkId, trId, user, clientMachine);
        }

        public LinkInfo GetLinkInfoByName(
            uint orgId, RepId repId,
            string linkName, Guid trId,
            SEID user, string clientMachine)
        {
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            // By name the link id is known only after the lookup, so the check runs on the result;
            // an unknown name returns null with no permission check.
            LinkInfo info = mChained.GetLinkInfoByName(
                orgId, repId, linkName, trId, user, clientMachine);

            if (info == null)
                return null;

            CheckLinkPermission(orgId, repId,
                info.Id, Permissions.read, trId, user, clientMachine);

            return info;
        }

        public LinkInfo[] GetLinkList(
            uint orgId, RepId repId,
                    Guid trId,
                    SEID user, string clientMachine)
        {
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            LinkInfo[] links = mChained.GetLinkList(
                orgId, repId, trId, user, clientMachine);

            if (links != null)
            {
                // Each link needs view permission, and the first link that fails reaches
                // ThrowSecurityAclException rather than being filtered out.
                foreach (LinkInfo l in links)
                {
                    CheckLinkPermission(orgId, repId,
                    l.Id, Permissions.view, trId, user, clientMachine);
                }
            }
            return links;
        }

        IServerLinkHandler mChained;
    }
}
