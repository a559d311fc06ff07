/*
 * Resolves a parsed object spec to the numeric id of the object it names, within one organization,
 * repository and transaction. GetObjectId checks that the spec is a repository object spec, and
 * GetObjectInfo picks a resolver by the spec's runtime type. Each resolver asks a server handler,
 * fetched by name from ServiceGarage, for the object's info inside AuthenticatedCall.Run, using
 * the caller's SEID and method call. The organization, repository, transaction, SEID and method
 * call are fixed at construction and shared by every lookup, and nothing is cached between calls.
 */
using Codice.Client.Common;
using Codice.CM.Common;
using static Codice.CM.Common.AttributeChecker;
using Codice.CM.Server;

using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.WebApi.Controllers.Find
{
    /// <summary>
    /// Turns parsed object specs into object ids inside one repository and transaction, calling the
    /// server as the requesting user.
    /// </summary>
    internal class FindSpecResolver : IObjectSpecResolver
    {
        /// <summary>
        /// The five values are stored as given and passed unchanged to every handler call, so one
        /// instance is bound to a single repository and transaction for its whole life.
        /// </summary>
        internal FindSpecResolver(
            uint orgId,
            RepId repId,
            System.Guid trId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            mOrgId = orgId;
            mRepId = repId;
            mTrId = trId;
            mSeid = seid;
            mMethodCall = methodCall;
        }

        /// <summary>
        /// Returns -1 for a null spec and for an object the server does not find. A spec that is
        /// not a repository object spec throws INCORRECTSPEC.
        /// </summary>
        long IObjectSpecResolver.GetObjectId(ObjectSpec spec)
        {
            // A null spec gives the same -1 as an object the server does not find, so the caller
            // cannot tell the two cases apart.
            if (spec == null)
                return -1;

            // The as-cast yields null for any ObjectSpec that is not a RepObjectSpec, and the next
            // check turns that into INCORRECTSPEC with an empty argument instead of the spec text.
            RepObjectSpec mySpec = spec as RepObjectSpec;

            if (mySpec == null)
                throw new CmException("INCORRECTSPEC", string.Empty);

            // The stored context is passed explicitly because GetObjectInfo and every resolver are
            // static.
            ObjectInRepInfo info = GetObjectInfo(mOrgId, mRepId,
                mySpec, mTrId, mSeid, mMethodCall);

            if (info == null)
                return -1;

            // Each resolver returns a subtype of ObjectInRepInfo, so the id is read the same way
            // whatever kind of object was found.
            return info.Id;
        }

        /// <summary>
        /// Dispatches on the runtime spec type. Item, link and user-link specs throw INCORRECTSPEC.
        /// Any type not listed returns null, which GetObjectId maps to -1.
        /// </summary>
        static ObjectInRepInfo GetObjectInfo(
            uint orgId,
            RepId repId,
            RepObjectSpec spec,
            System.Guid trId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // The type tests run in this order and the first one that matches wins.
            if (spec is ChangesetSpec)
                return ResolveChangesetSpec(orgId, repId, (ChangesetSpec)spec, trId, seid, methodCall);

            if (spec is BranchSpec)
                return ResolveBranchSpec(orgId, repId, (BranchSpec)spec, trId, seid, methodCall);

            if (spec is MarkerSpec)
                return ResolveMarkerSpec(orgId, repId, (MarkerSpec)spec, trId, seid, methodCall);

            if (spec is ShelveSpec)
                return ResolveShelveSpec(orgId, repId, (ShelveSpec)spec, trId, seid, methodCall);

            if (spec is AttributeSpec)
                return ResolveAttributeSpec(orgId, repId, (AttributeSpec)spec, trId, seid, methodCall);

            if (spec is BaseRevSpec)
                return ResolveRevSpec(orgId, repId, (BaseRevSpec)spec, trId, seid, methodCall);

            if (spec is LinkEntitySpec)
                return ResolveLinkEntitySpec(orgId, repId, (LinkEntitySpec)spec, trId, seid, methodCall);

            // Item specs are rejected here too, so an ItemSpec that reaches this resolver by
            // another route still fails, not just one from FindSpecGenerator.
            if (spec is ItemSpec)
                throw new CmException("INCORRECTSPEC", string.Empty);

            if (spec is SecuredPathSpec)
                return ResolveSecuredPathSpec(orgId, repId, (Codice.Client.Common.SecuredPathSpec)spec, trId, seid, methodCall);

            // Link specs and user-link specs are rejected, while LinkEntitySpec is resolved above.
            if (spec is LinkSpec)
                throw new CmException("INCORRECTSPEC", string.Empty);

            if(spec is UserLinkSpec)
                throw new CmException("INCORRECTSPEC", string.Empty);

            return null;
        }

        static ChangesetInfo ResolveChangesetSpec(
            uint orgId, RepId repId,
            ChangesetSpec spec,
            System.Guid trId, SEID seid, PlasticMethodCall methodCall)
        {
            // A changeset can be given by GUID or by number. Each form uses its own server lookup.
            if (spec is GuidChangesetSpec)
            {
                // Runs the lookup with the caller's seid and method call and returns the
                // delegate's result, here the ChangesetInfo.
                return AuthenticatedCall.Run(
                    seid,
                    methodCall,
                    delegate
                    {
                        // The cast repeats the type test above, because inside the delegate spec
                        // is typed only as ChangesetSpec.
                        return GetItemHandler().GetChangesetInfo(orgId, repId,
                            ((GuidChangesetSpec)spec).csGuid, trId, seid,
                            Codice.CM.Common.CmEnvironment.MachineName);
                    }
                );
            }

            // Any ChangesetSpec that is not a GuidChangesetSpec is looked up by its csNumber.
            return AuthenticatedCall.Run(
                seid,
                methodCall,
                delegate
                {
                    return GetItemHandler().GetChangesetInfo(orgId, repId, 
                        spec.csNumber, trId, seid, Codice.CM.Common.CmEnvironment.MachineName);
                }
            );
        }

        static BranchInfo ResolveBranchSpec(
            uint orgId, RepId repId,
            BranchSpec spec,
            System.Guid trId, SEID seid, PlasticMethodCall methodCall)
        {
            // Any branch spec that is not by GUID must be a BranchNameSpec, or the cast below
            // throws.
            if (spec is BranchGuidSpec)
            {
                return AuthenticatedCall.Run(
                    seid,
                    methodCall,
                    delegate
                    {
                        // A GUID spec is looked up with GetBranchInfo, which takes the GUID rather
                        // than a name.
                        return GetBranchHandler().GetBranchInfo(orgId, repId,
                            ((BranchGuidSpec)spec).brGuid, trId, seid,
                            Codice.CM.Common.CmEnvironment.MachineName);
                    }
                );
            }

            return AuthenticatedCall.Run(
                seid,
                methodCall,
                delegate
                {
                    // The name is passed as given, and the handler does the lookup by name.
                    return GetBranchHandler().GetBranchInfoByName(orgId, repId,
                        ((BranchNameSpec)spec).brName, trId, seid,
                        Codice.CM.Common.CmEnvironment.MachineName);
                }
            );
        }

        static MarkerInfo ResolveMarkerSpec(
            uint orgId, RepId repId,
            MarkerSpec spec,
            System.Guid trId, SEID seid, PlasticMethodCall methodCall)
        {
            // Labels are looked up by name only; no other label form is handled here.
            return AuthenticatedCall.Run(
                seid,
                methodCall,
                delegate
                {
                    return GetMarkerHandler().GetMarkerInfoByName(orgId, repId,
                        spec.markerName, trId, seid,
                        Codice.CM.Common.CmEnvironment.MachineName);
                }
            );
        }

        static ChangesetInfo ResolveShelveSpec(
            uint orgId, RepId repId,
            ShelveSpec spec,
            System.Guid trId, SEID seid, PlasticMethodCall methodCall)
        {
            // Shelves are stored as changesets with negative numbers, so sh:5 is looked up as
            // changeset -5.
            return AuthenticatedCall.Run(
                seid,
                methodCall,
                delegate
                {
                    // The negated number is the only difference from a numeric changeset lookup,
                    // which uses the same handler method.
                    return GetItemHandler().GetChangesetInfo(orgId, repId,
                        -spec.shNumber, trId, seid,
                        Codice.CM.Common.CmEnvironment.MachineName);
                }
            );
        }

        static AttributeInfo ResolveAttributeSpec(
            uint orgId, RepId repId,
            AttributeSpec spec,
            System.Guid trId, SEID seid, PlasticMethodCall methodCall)
        {
            return AuthenticatedCall.Run(
                seid,
                methodCall,
                delegate
                {
                    // Only spec.Name is used. The repository comes from repId, so any repository
                    // named in the spec plays no part here.
                    return GetAttributeHandler().GetAttributeInfoByName(orgId, repId,
                        spec.Name, trId, seid,
                        Codice.CM.Common.CmEnvironment.MachineName);
                }
            );
        }

        static RevisionInfo ResolveRevSpec(
            uint orgId, RepId repId,
            BaseRevSpec spec,
            System.Guid trId, SEID seid, PlasticMethodCall methodCall)
        {
            // if it's a user revisionId
            if (spec is RevIdUserRevSpec)
            {
                // A user revision id is resolved directly. Every other revision spec goes through
                // the server's spec resolver.
                return AuthenticatedCall.Run(
                    seid,
                    methodCall,
                    delegate
                    {
                        // The RevisionId carried by the spec is sent straight to the server, with
                        // no path or changeset resolution.
                        return GetItemHandler().GetRevisionInfo(orgId, repId,
                            ((RevIdUserRevSpec)spec).RevisionId, trId, seid,
                            Codice.CM.Common.CmEnvironment.MachineName);
                    }
                );
            }

            // Other BaseRevSpec subtypes cannot be resolved here.
            if (!(spec is RevSpec))
                throw new CmException("INCORRECTSPEC", string.Empty);

            return AuthenticatedCall.Run(
                seid,
                methodCall,
                delegate
                {
                    // The server handler receives the whole RevSpec and resolves it itself, so its
                    // item, date, owner and changeset parts are read there, not here.
                    return GetItemHandler().ResolveRevSpec(orgId, repId,
                        (RevSpec)spec, trId, seid,
                        Codice.CM.Common.CmEnvironment.MachineName);
                }
            );
        }

        static LinkInfo ResolveLinkEntitySpec(
            uint orgId, RepId repId,
            LinkEntitySpec spec,
            System.Guid trId, SEID seid, PlasticMethodCall methodCall)
        {
            return AuthenticatedCall.Run(
                seid,
                methodCall,
                delegate
                {
                    // Links are looked up by lnkName only, in the repository given by repId.
                    return GetLinkHandler().GetLinkInfoByName(orgId, repId, 
                        spec.lnkName, trId, seid, Codice.CM.Common.CmEnvironment.MachineName);
                }
            );
        }
        
        /// <summary>
        /// Requires a single match. Two or more matches throw PATH_SPEC_MULTIPLE_MATCHES, and no
        /// match returns null, which GetObjectId reports as -1.
        /// </summary>
        static SecuredPathInfo ResolveSecuredPathSpec(
            uint orgId, RepId repId,
            SecuredPathSpec spec,
            System.Guid trId, SEID seid, PlasticMethodCall methodCall)
        {
            // The server filters secured paths by path, tag and branches together, so one path may
            // match several entries when the tag or branches are broad.
            System.Collections.Generic.IList<SecuredPathInfo> secPathInfos = AuthenticatedCall.Run(
                seid,
                methodCall,
                delegate
                {
                    return GetSecurityHandler().GetSecuredPaths(orgId, repId, spec.path, spec.tag, spec.branches, trId, seid,
                        Codice.CM.Common.CmEnvironment.MachineName);
                }
            );
            
            if (secPathInfos.Count > 1)
            {
                // For example, two secured paths that match the same path and tag throw here with
                // the path text as the argument.
                throw new CmException("PATH_SPEC_MULTIPLE_MATCHES", spec.path);
            }
            
            if (secPathInfos == null || secPathInfos.Count == 0)
            {
                return null;
            }
            
            // Exactly one match is left at this point, and it is returned as the resolved object.
            return secPathInfos[0];
        }

        /// <summary>
        /// The handlers are looked up by name on every call, so each name must match the one used
        /// to register its service.
        /// </summary>
        static Codice.CM.Interfaces.IServerBranchHandler GetBranchHandler()
        {
            // The service is cast directly, so a service registered under this name with a
            // different type makes the cast throw InvalidCastException.
            return (Codice.CM.Interfaces.IServerBranchHandler)
                ServiceGarage.Get().FindExternalService("BranchHandler");
        }

        static Codice.CM.Interfaces.IServerItemHandler GetItemHandler()
        {
            // The item handler serves changeset, shelve and revision lookups in this class.
            return (Codice.CM.Interfaces.IServerItemHandler)
                ServiceGarage.Get().FindExternalService("ItemHandler");
        }

        static Codice.CM.Interfaces.IServerMarkerHandler GetMarkerHandler()
        {
            // Used only for label lookups by name.
            return (Codice.CM.Interfaces.IServerMarkerHandler)
                ServiceGarage.Get().FindExternalService("MarkerHandler");
        }

        static Codice.CM.Interfaces.IServerAttributeHandler GetAttributeHandler()
        {
            // Used only for attribute lookups by name.
            return (Codice.CM.Interfaces.IServerAttributeHandler)
                ServiceGarage.Get().FindExternalService("AttributeHandler");
        }

        static Codice.CM.Interfaces.IServerSecurityHandler GetSecurityHandler()
        {
            // Used only for secured-path lookups, which may return several matches.
            return (Codice.CM.Interfaces.IServerSecurityHandler)
                ServiceGarage.Get().FindExternalService("SecurityHandler");
        }

        static Codice.CM.Interfaces.IServerLinkHandler GetLinkHandler()
        {
            // Used only for link lookups by name.
            return (Codice.CM.Interfaces.IServerLinkHandler)
                ServiceGarage.Get().FindExternalService("LinkHandler");
        }

        /// <summary>
        /// These fields are set once in the constructor and copied into the static resolvers'
        /// parameters on each GetObjectId call.
        /// </summary>
        readonly uint mOrgId;
        readonly RepId mRepId;
        readonly System.Guid mTrId;
        readonly SEID mSeid;
        readonly PlasticMethodCall mMethodCall;
    }
}
