/*
 * Turns ACLs into forms callers can show. GetCalculatedPermissions expands an ACL and everything
 * it inherits into one entry per distinct SEID, each holding that SEID's own calculated
 * permission. GetAclInfo builds the same expanded info. It then goes through the inheritance tree
 * and replaces each creator object that is still a raw SOT reference with object details fetched
 * from the matching server handler.
 */
using System.Collections;
using System.Collections.Generic;
using System;

using Codice.CM.Common;
using Codice.CM.Server;
using SecurityManager.CheckPerm;

namespace SecurityManager
{
    //Helper class to get the calculated permissions of the users
    //involved in an ACL.
    public class AclCalculator
    {
        public Codice.CM.Common.AclEntry[] GetCalculatedPermissions(uint orgId, Codice.CM.Server.Acl acl)
        {
            Codice.CM.Common.AclInfo info = mPermissionCalculator.BuildAclInfo(orgId, acl);
            List<SEID> allUsersForAcl = GetAllInvolvedSEIDs(info);

            // The result has exactly one slot per SEID found anywhere in the inheritance tree,
            // filled in the order they were found.
            Codice.CM.Common.AclEntry[] calculatedAcl = new Codice.CM.Common.AclEntry[allUsersForAcl.Count];
            int calculatedAclIndex = 0;

            foreach(SEID userSEID in allUsersForAcl)
            {
                calculatedAcl[calculatedAclIndex] = new Codice.CM.Common.AclEntry();
                calculatedAcl[calculatedAclIndex].Seid = userSEID;

                // Each SEID is evaluated with its own one-element set, not with all SEIDs
                // together.
                HashSet<SEID> seidSet = new HashSet<SEID>();
                seidSet.Add(userSEID);

                // Clone() returns object, hence the cast back to Permission.
                calculatedAcl[calculatedAclIndex].Perm = (Codice.CM.Common.Permission)PermissionCalculator.GetPermission(info, seidSet).Clone();
                ++calculatedAclIndex;
            }

            return calculatedAcl;
        }

        /// <summary>
        /// Returns the expanded info with creator objects resolved for the given user, client
        /// machine and transaction.
        /// </summary>
        public Codice.CM.Common.AclInfo GetAclInfo(uint orgId, Codice.CM.Server.Acl acl, Guid trId, SEID user, String clientMachine)
        {
            Codice.CM.Common.AclInfo info = mPermissionCalculator.BuildAclInfo(orgId, acl);
            FillCreatorObjects(orgId, info, trId, user, clientMachine);
            return info;
        }

        /// <summary>
        /// Walks the info and all inherited infos depth-first with an explicit stack, collecting
        /// each non-null SEID once, in order of first appearance. A null Entries or Inheritance
        /// list adds nothing.
        /// </summary>
        List<SEID> GetAllInvolvedSEIDs(Codice.CM.Common.AclInfo info)
        {
            List<SEID> allInvolvedSEID = new List<SEID>();
            Stack stack = new Stack();

            stack.Push(info);

            while (stack.Count > 0)
            {
                Codice.CM.Common.AclInfo aclToInspect = (Codice.CM.Common.AclInfo)stack.Pop();
                if (aclToInspect.Entries != null)
                {
                    foreach (Codice.CM.Common.AclEntry entry in aclToInspect.Entries)
                    {
                        if (entry.Seid != null)
                        {
                            // List.Contains keeps duplicates out, since the same SEID may appear
                            // in several inherited ACLs.
                            if (!allInvolvedSEID.Contains(entry.Seid))
                            {
                                allInvolvedSEID.Add(entry.Seid);
                            }
                        }
                    }
                }
                if (aclToInspect.Inheritance != null)
                {
                    foreach (Codice.CM.Common.AclInfo inherit in aclToInspect.Inheritance)
                    {
                        stack.Push(inherit);
                    }
                }
            }

            return allInvolvedSEID;
        }

        /// <summary>
        /// Replaces this info's creator object in place when it is an SOTInfo, then does the same
        /// for every inherited info. Other creator objects are left as they are.
        /// </summary>
        void FillCreatorObjects(uint orgId, Codice.CM.Common.AclInfo acl, Guid trId, SEID user, String clientMachine)
        {
            if (acl.CreatorObject is PermissionCalculator.SOTInfo)
            {
                acl.CreatorObject = GetInfoFromSOT(orgId, (acl.CreatorObject as PermissionCalculator.SOTInfo).sot, trId, user, clientMachine);
            }

            if (acl.Inheritance == null)
            {
                return;
            }

            foreach (Codice.CM.Common.AclInfo ainfo in acl.Inheritance)
            {
                FillCreatorObjects(orgId, ainfo, trId, user, clientMachine);
            }
        }

        /// <summary>
        /// Maps an SOT to object details. Server and repository kinds are handled directly, while
        /// repository objects first have their object type looked up within the given transaction.
        /// Unrecognized SOT kinds or object types give null.
        /// </summary>
        Codice.CM.Common.ObjectInfo GetInfoFromSOT(uint orgId, SOT obj, Guid trId, SEID user, String clientMachine)
        {
            if (obj is SOTRepositoryServer)
            {
                Codice.CM.Common.RepositoryServerInfo result = new Codice.CM.Common.RepositoryServerInfo();
                // Server info carries only the organization's full server name.
                result.ServerName = ServerSettings.Get().GetFullServerForOrganization(orgId);
                return result;
            }

            if (obj is SOTRepository)
            {
                Codice.CM.Interfaces.IServerRepositoryHandler serverRepositoryHandler = ServiceGarage.Get().FindService<Codice.CM.Interfaces.IServerRepositoryHandler>("RepositoryHandler");

                Codice.CM.Common.RepositoryInfo result = serverRepositoryHandler.GetRepositoryInfo(orgId, ((SOTRepository)obj).RepId, user, clientMachine);

                // The repository info is tied explicitly to the organization's full server name.
                result.SetExplicitResolvedServer(ServerSettings.Get().GetFullServerForOrganization(orgId));

                return result;
            }

            if (!(obj is SOTRepObject))
            {
                return null;
            }

            RepId repId = ((SOTRepObject)obj).RepId;
            long id = ((SOTRepObject)obj).ObjId;
            // The object type decides which handler is asked, and each handler is found by name in
            // the service registry.
            ObjectType type = Codice.CM.Data.DataQueryFactory.Get().GetObjectType(orgId, repId, id, trId);

            if (type == ObjectType.Attribute)
            {
                Codice.CM.Interfaces.IServerAttributeHandler handler = ServiceGarage.Get().FindService<Codice.CM.Interfaces.IServerAttributeHandler>("AttributeHandler");
                return handler.GetAttributeInfo(orgId, repId, id, trId, user, clientMachine);
            }

            if (type == ObjectType.Branch)
            {
                Codice.CM.Interfaces.IServerBranchHandler handler = ServiceGarage.Get().FindService<Codice.CM.Interfaces.IServerBranchHandler>("BranchHandler");
                return handler.GetBranchInfo(orgId, repId, id, trId, user, clientMachine);
            }

            // Items need no lookup: only RepId and Id are set.
            if (type == ObjectType.Item)
            {
                Codice.CM.Common.ItemInfo result = new Codice.CM.Common.ItemInfo();
                result.RepId = repId;
                result.Id = id;
                return result;
            }

            if (type == ObjectType.Link)
            {
                Codice.CM.Interfaces.IServerLinkHandler handler = ServiceGarage.Get().FindService<Codice.CM.Interfaces.IServerLinkHandler>("LinkHandler");
                return handler.GetLinkInfo(orgId, repId, id, trId, user, clientMachine);
            }

            if (type == ObjectType.Marker)
            {
                Codice.CM.Interfaces.IServerMarkerHandler handler = ServiceGarage.Get().FindService<Codice.CM.Interfaces.IServerMarkerHandler>("MarkerHandler");
                return handler.GetMarkerInfo(orgId, repId, id, trId, user, clientMachine);
            }

            if (type == ObjectType.Revision)
            {
                Codice.CM.Interfaces.IServerItemHandler handler = ServiceGarage.Get().FindService<Codice.CM.Interfaces.IServerItemHandler>("ItemHandler");
                return handler.GetRevisionInfo(orgId, repId, id, trId, user, clientMachine);
            }

            if (type == ObjectType.SecuredPath)
            {
                Codice.CM.Interfaces.IServerSecurityHandler handler = ServiceGarage.Get().FindService<Codice.CM.Interfaces.IServerSecurityHandler>("SecurityHandler");
                return handler.GetSecuredPath(orgId, repId, id, trId, user, clientMachine);
            }

            return null;
        }

        /// <summary>
        /// Used by both public methods to build AclInfo from an ACL, and created with a null
        /// argument.
        /// </summary>
        readonly PermissionCalculator mPermissionCalculator = new PermissionCalculator(null);
    }
}
