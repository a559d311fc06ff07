/*
 * Serves the security group of remote calls on the server. ProcessMessage maps each PlasticMethods
 * value to a private method, and each of those follows the same path: read a typed request message
 * from the PlasticBinaryReader, signal IStubReadFinished, forward the decoded fields to
 * IServerSecurityHandler, and wrap the result in a typed reply message. Every forwarded call takes
 * the organization id from GetOrgId and the user and machine name from CmCallContext.Current. The
 * ACL, ownership and secured-path calls, reads included, also take the current transaction, while
 * the member, user, SEID and access-token calls do not. Handles answers from a method range fixed
 * in the constructor, and ProcessMessage does not check that range itself. The stub keeps no
 * per-request state: its four readonly fields are set once and shared by every request.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using System.Collections.Generic;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Decodes permission, user, SEID, secured path and access token requests and calls
    /// IServerSecurityHandler with the caller from CmCallContext.Current.
    /// </summary>
    public class SecurityHandlerStub : IStub
    {
        /// <summary>
        /// Password handed to GetSEID once the caller's identity comes from an Active Directory
        /// negotiation: the SEID provider resolves the user's SID instead of checking a password.
        /// </summary>
        public const string PasswordUsedByGetSeidWithSecureActiveDirectoryToResolveSID =
            "<negotiated-active-directory-identity>";

        /// <summary>
        /// Only code in this assembly, or an assembly it grants internals to, can build the stub.
        /// The handler and the organization-id resolver passed here serve every request for the
        /// stub's whole lifetime, because the fields are readonly and are never replaced.
        /// </summary>
        internal SecurityHandlerStub(IServerSecurityHandler handler,
            IGetOrganizationId getOrganizationId,
            INegotiateActiveDirectory negotiateActiveDirectory)
        {
            mSecurityHandler = handler;
            mGetOrganizationId = getOrganizationId;
            mNegotiateActiveDirectory = negotiateActiveDirectory;
            // The range is built once and never changed afterwards, so Handles gives the same
            // answer for a given method on every call.
            mMethodRange = new MethodRange();
            // The bounds are the SetPermissions and GetAccessTokenAllowlist enum values. A new
            // security method reaches this stub only if Handles accepts it under these bounds and
            // it also gets its own case in the switch in ProcessMessage.
            mMethodRange.Begin = PlasticMethods.SetPermissions;
            mMethodRange.End = PlasticMethods.GetAccessTokenAllowlist;
        }

        public bool Handles(PlasticMethods method)
        {
            // The result depends only on the bounds set in the constructor and on
            // MethodRange.Contains. Neither the request nor the call context is consulted, so it
            // is cheap to ask before reading anything from the connection.
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// Each method deserializes the whole request, calls Notify, then calls the handler.
        /// A method in the range without a case gets null back.
        /// </summary>
        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // Dispatch is by exact enum value, and each case returns the reply built by its
            // private method. An exception thrown by a message's Deserialize or by the handler is
            // not caught here and propagates out of ProcessMessage unchanged.
            switch (method)
            {
                case PlasticMethods.SetPermissions:
                    return SetPermissions(reader, finished);

                case PlasticMethods.RemovePermissions:
                    return RemovePermissions(reader, finished);

                case PlasticMethods.RemoveInheritance:
                    return RemoveInheritance(reader, finished);

                case PlasticMethods.AddInheritance:
                    return AddInheritance(reader, finished);

                case PlasticMethods.ReplaceInheritance:
                    return ReplaceInheritance(reader, finished);

                case PlasticMethods.SetOwner:
                    return SetOwner(reader, finished);

                case PlasticMethods.GetOwner:
                    return GetOwner(reader, finished);

                case PlasticMethods.GetSecurityMembers:
                    return GetSecurityMembers(reader, finished);

                case PlasticMethods.GetUsers:
                    return GetUsers(reader, finished);

                case PlasticMethods.GetGroups:
                    return GetGroups(reader, finished);

                case PlasticMethods.GetGroupSecurityMembers:
                    return GetGroupSecurityMembers(reader, finished);

                case PlasticMethods.GetSecurityMemberFromName:
                    return GetSecurityMemberFromName(reader, finished);

                case PlasticMethods.GetActiveUsers:
                    return GetActiveUsers(reader, finished);

                case PlasticMethods.GetInactiveUsers:
                    return GetInactiveUsers(reader, finished);

                case PlasticMethods.GetMaxUsersNumber:
                    return GetMaxUsersNumber(reader, finished);

                case PlasticMethods.ActivateUser:
                    return ActivateUser(reader, finished);

                case PlasticMethods.IsAdministrator:
                    return IsAdministrator(reader, finished);

                case PlasticMethods.DeactivateUser:
                    return DeactivateUser(reader, finished);

                case PlasticMethods.ChangeUserPassword:
                    return ChangeUserPassword(reader, finished);

                case PlasticMethods.GetOidcSignInUrl:
                    return GetOidcSignInUrl(reader, finished);

                case PlasticMethods.GetSeid:
                    return GetSeid(reader, finished);

                case PlasticMethods.GetNameFromSeid:
                    return GetNameFromSeid(reader, finished);

                case PlasticMethods.GetSeidFromName:
                    return GetSeidFromName(reader, finished);

                case PlasticMethods.CreateSecuredPath:
                    return CreateSecuredPath(reader, finished);

                case PlasticMethods.UpdateSecuredPath:
                    return UpdateSecuredPath(reader, finished);

                case PlasticMethods.GetSecuredPaths:
                    return GetSecuredPaths(reader, finished);

                case PlasticMethods.GetSecuredPath:
                    return GetSecuredPath(reader, finished);

                case PlasticMethods.DeleteSecuredPath:
                    return DeleteSecuredPath(reader, finished);

                case PlasticMethods.GetAllSecuredPaths:
                    return GetAllSecuredPaths(reader, finished);

                case PlasticMethods.GetSamlSignOnInfo:
                    return GetSamlSignOnInfo(reader, finished);

                case PlasticMethods.GetNamesFromSeids:
                    return GetNamesFromSeids(reader, finished);

                case PlasticMethods.CreateAccessToken:
                    return CreateAccessToken(reader, finished);

                case PlasticMethods.ListAccessTokens:
                    return ListAccessTokens(reader, finished);

                case PlasticMethods.RevokeAccessToken:
                    return RevokeAccessToken(reader, finished);

                case PlasticMethods.RevealAccessToken:
                    return RevealAccessToken(reader, finished);

                case PlasticMethods.GetLastTreesSecurityModifiedTime:
                    return GetLastTreesSecurityModifiedTime(reader, finished);

                case PlasticMethods.AddSeidsToAccessTokenAllowlist:
                    return AddSeidsToAccessTokenAllowlist(reader, finished);

                case PlasticMethods.RemoveSeidsFromAccessTokenAllowlist:
                    return RemoveSeidsFromAccessTokenAllowlist(reader, finished);

                case PlasticMethods.GetAccessTokenAllowlist:
                    return GetAccessTokenAllowlist(reader, finished);

                case PlasticMethods.CalculateAcl:
                    return CalculateAcl(reader, finished);

                default:
                    return null;
            }
        }

        /// <summary>
        /// The request carries four separate permission sets: granted, denied, override granted and
        /// override denied. All four are forwarded as read for the SEID on the object in ObjInfo,
        /// and the caller gets an empty VoidMessage reply once the handler returns without
        /// throwing.
        /// </summary>
        INetworkMessage SetPermissions(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SetPermissionsMessage requestMsg = new SetPermissionsMessage();
            requestMsg.Deserialize(reader);
            // Notify comes only after Deserialize has consumed the whole request, and before the
            // handler runs. Every method below keeps this order. Moving Notify ahead of
            // Deserialize would signal while the reader still holds request bytes. Because of this
            // order, a handler exception happens after the read has already been reported
            // finished.
            finished.Notify();

            // GetOrgId is evaluated first among the arguments, since C# evaluates arguments left
            // to right. It resolves the organization from the call context again for this request
            // rather than reusing an earlier value.
            mSecurityHandler.SetPermissions(
                GetOrgId(),
                requestMsg.ObjInfo,
                requestMsg.SEID,
                requestMsg.PermissionsGranted,
                requestMsg.PermissionsDenied,
                requestMsg.PermissionsOverrideGranted,
                requestMsg.PermissionsOverrideDenied,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Only the object and one SEID are read here, with no permission sets. The call passes the
        /// same transaction, user and machine context as SetPermissions.
        /// </summary>
        INetworkMessage RemovePermissions(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RemovePermissionsMessage requestMsg = new RemovePermissionsMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mSecurityHandler.RemovePermissions(
                GetOrgId(),
                requestMsg.ObjInfo,
                requestMsg.SEID,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// The Copy flag read from the request goes to the handler unchanged. The stub adds no
        /// logic of its own around inheritance.
        /// </summary>
        INetworkMessage RemoveInheritance(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RemoveInheritanceMessage requestMsg = new RemoveInheritanceMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mSecurityHandler.RemoveInheritance(
                GetOrgId(),
                requestMsg.ObjInfo,
                requestMsg.Copy,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Besides the target object, the request names a second object, ParentAclOwnerObj, and a
        /// ClearPermissions flag. All three go to the handler in this order with the current
        /// transaction.
        /// </summary>
        INetworkMessage AddInheritance(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            AddInheritanceMessage requestMsg = new AddInheritanceMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mSecurityHandler.AddInheritance(
                GetOrgId(),
                requestMsg.ObjInfo,
                requestMsg.ParentAclOwnerObj,
                requestMsg.ClearPermissions,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Three object infos are forwarded positionally: ObjInfo, then SrcObjInfo, then
        /// DstObjInfo. Keep this order when editing, because the handler receives them by position,
        /// not by name.
        /// </summary>
        INetworkMessage ReplaceInheritance(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ReplaceInheritanceMessage requestMsg = new ReplaceInheritanceMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mSecurityHandler.ReplaceInheritance(
                GetOrgId(),
                requestMsg.ObjInfo,
                requestMsg.SrcObjInfo,
                requestMsg.DstObjInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// The handler's 64-bit result is passed back unchanged in an Int64ResponseMessage, and the
        /// stub attaches no meaning to it.
        /// </summary>
        INetworkMessage SetOwner(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SetOwnerMessage requestMsg = new SetOwnerMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            Int64ResponseMessage rspMessage = new Int64ResponseMessage();
            rspMessage.Response = mSecurityHandler.SetOwner(
                GetOrgId(),
                requestMsg.ObjInfo,
                requestMsg.Owner,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// This is a read, yet it still passes the current transaction, as the ownership and ACL
        /// writes above do. The owner comes back as a SEIDMessage, the same type other methods use
        /// as a request.
        /// </summary>
        INetworkMessage GetOwner(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetOwnerMessage requestMsg = new GetOwnerMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SEIDMessage rspMessage = new SEIDMessage();
            rspMessage.SEID = mSecurityHandler.GetOwner(
                GetOrgId(),
                requestMsg.ObjInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// GetSecurityMembers, GetUsers and GetGroups read the same GetSecurityMembersFromPattern
        /// request and build the same array reply; only the handler method differs. A change to the
        /// pattern request or to the reply type therefore affects all three.
        /// </summary>
        INetworkMessage GetSecurityMembers(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetSecurityMembersFromPattern requestMsg = new GetSecurityMembersFromPattern();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SecurityMemberArrayResponseMessage rspMessage = new SecurityMemberArrayResponseMessage();
            rspMessage.SecMemberArray = mSecurityHandler.GetSecurityMembers(
                GetOrgId(),
                requestMsg.Pattern,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// This mirrors GetSecurityMembers except for the handler call, GetUsers.
        /// </summary>
        INetworkMessage GetUsers(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetSecurityMembersFromPattern requestMsg = new GetSecurityMembersFromPattern();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SecurityMemberArrayResponseMessage rspMessage = new SecurityMemberArrayResponseMessage();
            rspMessage.SecMemberArray = mSecurityHandler.GetUsers(
                GetOrgId(),
                requestMsg.Pattern,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// This mirrors GetSecurityMembers except for the handler call, GetGroups.
        /// </summary>
        INetworkMessage GetGroups(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetSecurityMembersFromPattern requestMsg = new GetSecurityMembersFromPattern();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SecurityMemberArrayResponseMessage rspMessage = new SecurityMemberArrayResponseMessage();
            rspMessage.SecMemberArray = mSecurityHandler.GetGroups(
                GetOrgId(),
                requestMsg.Pattern,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// The request type is GetGroupSecurityMembers, but the handler method called is
        /// GetGroupMembers. The group is named by string, and SolveGroupMembersRecursively is
        /// forwarded as read, so any expansion of nested groups is left to the handler.
        /// </summary>
        INetworkMessage GetGroupSecurityMembers(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetGroupSecurityMembers requestMsg = new GetGroupSecurityMembers();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SecurityMemberArrayResponseMessage rspMessage = new SecurityMemberArrayResponseMessage();
            rspMessage.SecMemberArray = mSecurityHandler.GetGroupMembers(
                GetOrgId(),
                requestMsg.GroupName,
                requestMsg.SolveGroupMembersRecursively,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// One name resolves to a single SecurityMember reply. The stub does no check of its own,
        /// so an unknown name yields whatever the handler returns or throws.
        /// </summary>
        INetworkMessage GetSecurityMemberFromName(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetSecurityMemberFromNameMessage requestMsg = new GetSecurityMemberFromNameMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SecurityMemberResponseMessage rspMessage = new SecurityMemberResponseMessage();
            rspMessage.SecurityMember = mSecurityHandler.GetSecurityMemberFromName(
                GetOrgId(),
                requestMsg.Name,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// There are no parameters, but a VoidMessage is still deserialized, so this method keeps
        /// the read-then-Notify shape of the others. Whatever VoidMessage reads from the request is
        /// consumed here before Notify.
        /// </summary>
        INetworkMessage GetActiveUsers(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage requestMsg = new VoidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SEIDArrayResponseMessage rspMessage = new SEIDArrayResponseMessage();
            rspMessage.SEIDArray = mSecurityHandler.GetActiveUsers(
                GetOrgId(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// This mirrors GetActiveUsers except for the handler call. Both return SEIDs rather than
        /// names; GetNamesFromSeids can turn a whole array of them into names in one request.
        /// </summary>
        INetworkMessage GetInactiveUsers(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage requestMsg = new VoidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SEIDArrayResponseMessage rspMessage = new SEIDArrayResponseMessage();
            rspMessage.SEIDArray = mSecurityHandler.GetInactiveUsers(
                GetOrgId(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// The handler method is GetMaxUserNumber, singular, and its result goes back as a 32-bit
        /// integer in an Int32Message.
        /// </summary>
        INetworkMessage GetMaxUsersNumber(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage requestMsg = new VoidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            Int32Message rspMessage = new Int32Message();
            rspMessage.Int32 = mSecurityHandler.GetMaxUserNumber(
                GetOrgId(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// The target user arrives as a SEIDMessage. ActivateUser, IsAdministrator and
        /// DeactivateUser all read their request this way, and both the activation calls reply with
        /// a VoidMessage.
        /// </summary>
        INetworkMessage ActivateUser(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SEIDMessage requestMsg = new SEIDMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mSecurityHandler.ActivateUser(
                GetOrgId(),
                requestMsg.SEID,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// The answer is for the SEID in the request, not for the caller. The caller's own user and
        /// machine name from CmCallContext.Current are passed separately, after the target SEID.
        /// </summary>
        INetworkMessage IsAdministrator(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SEIDMessage requestMsg = new SEIDMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            BoolResponseMessage rspMessage = new BoolResponseMessage();
            rspMessage.Response = mSecurityHandler.IsAdministrator(
                GetOrgId(),
                requestMsg.SEID,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// This mirrors ActivateUser except for the handler call, and it is likewise sent without
        /// the current transaction.
        /// </summary>
        INetworkMessage DeactivateUser(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SEIDMessage requestMsg = new SEIDMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mSecurityHandler.DeactivateUser(
                GetOrgId(),
                requestMsg.SEID,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// No target user is read. Only the old and new passwords come from the request, so the
        /// only user the handler receives is the caller from CmCallContext.Current.
        /// </summary>
        INetworkMessage ChangeUserPassword(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ChangeUserPasswordMessage requestMsg = new ChangeUserPasswordMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mSecurityHandler.ChangeUserPassword(
                GetOrgId(),
                requestMsg.OldPassword,
                requestMsg.NewPassword,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// The request is a single Guid, and the handler's sign-in info is wrapped in an
        /// OidcSignInInfoMessage. GetSamlSignOnInfo, RevokeAccessToken and RevealAccessToken read
        /// the same GuidMessage request type.
        /// </summary>
        INetworkMessage GetOidcSignInUrl(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GuidMessage requestMsg = new GuidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            OidcSignInInfoMessage rspMessage = new OidcSignInInfoMessage();
            rspMessage.SignInInfo = mSecurityHandler.GetOidcSignInUrl(
                GetOrgId(),
                requestMsg.Guid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// This is the only method here that also passes the caller's full version from the call
        /// context, as the last argument. The user name and password both come from the request,
        /// and the SEID the handler returns is sent back in a SEIDMessage.
        /// </summary>
        INetworkMessage GetSeid(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetSEIDMessage requestMsg = new GetSEIDMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SEIDMessage rspMessage = new SEIDMessage();
            rspMessage.SEID = mSecurityHandler.GetSEID(
                GetOrgId(),
                requestMsg.User,
                requestMsg.Password,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName(),
                CmCallContext.Current.GetFullVersion());
            return rspMessage;
        }

        /// <summary>
        /// This is the single-item direction from SEID to name. GetNamesFromSeids is the batch
        /// form, taking an array and returning a string array.
        /// </summary>
        INetworkMessage GetNameFromSeid(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SEIDMessage requestMsg = new SEIDMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            StringMessage rspMessage = new StringMessage();
            rspMessage.Str = mSecurityHandler.GetNameFromSEID(
                GetOrgId(),
                requestMsg.SEID,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// IsGroup is forwarded together with the name, so the handler receives whether a user or a
        /// group lookup was requested.
        /// </summary>
        INetworkMessage GetSeidFromName(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetSEIDFromNameMessage requestMsg = new GetSEIDFromNameMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SEIDMessage rspMessage = new SEIDMessage();
            rspMessage.SEID = mSecurityHandler.GetSEIDFromName(
                GetOrgId(),
                requestMsg.Name,
                requestMsg.IsGroup,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// The request carries a repository id, path, tag and branch ids. All four go to the
        /// handler with the current transaction, and the created secured path's info is returned in
        /// a SecuredPathInfoResponseMessage.
        /// </summary>
        INetworkMessage CreateSecuredPath(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateSecuredPathMessage requestMsg = new CreateSecuredPathMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SecuredPathInfoResponseMessage rspMessage = new SecuredPathInfoResponseMessage();
            rspMessage.SecuredPathInfo = mSecurityHandler.CreateSecuredPath(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.Path,
                requestMsg.Tag,
                requestMsg.BrIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Only the branch ids are read as new data. The existing secured path is named by RepId
        /// and SecuredPathId, and no path or tag is read, so neither can be changed through this
        /// call.
        /// </summary>
        INetworkMessage UpdateSecuredPath(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UpdateSecuredPathMessage requestMsg = new UpdateSecuredPathMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SecuredPathInfoResponseMessage rspMessage = new SecuredPathInfoResponseMessage();
            rspMessage.SecuredPathInfo = mSecurityHandler.UpdateSecuredPath(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.SecuredPathId,
                requestMsg.BrIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// This takes the same four request fields as CreateSecuredPath but replies with a list, so
        /// one request can return several secured paths or none.
        /// </summary>
        INetworkMessage GetSecuredPaths(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetSecuredPathsMessage requestMsg = new GetSecuredPathsMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SecuredPathInfoListResponseMessage rspMessage = new SecuredPathInfoListResponseMessage();
            rspMessage.SecPathInfoList = mSecurityHandler.GetSecuredPaths(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.Path,
                requestMsg.Tag,
                requestMsg.BrIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// The lookup is by the pair RepId and SecuredPathId, the same pair UpdateSecuredPath and
        /// DeleteSecuredPath use, and it returns a single info.
        /// </summary>
        INetworkMessage GetSecuredPath(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetSecuredPathMessage requestMsg = new GetSecuredPathMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SecuredPathInfoResponseMessage rspMessage = new SecuredPathInfoResponseMessage();
            rspMessage.SecuredPathInfo = mSecurityHandler.GetSecuredPath(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.SecuredPathId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// The secured path is named by RepId and SecuredPathId, and the reply is an empty
        /// VoidMessage.
        /// </summary>
        INetworkMessage DeleteSecuredPath(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteSecuredPathMessage requestMsg = new DeleteSecuredPathMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mSecurityHandler.DeleteSecuredPath(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.SecuredPathId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Only the repository id is read, with no path, tag or branch filter, and the result is a
        /// list like the one from GetSecuredPaths.
        /// </summary>
        INetworkMessage GetAllSecuredPaths(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetAllSecuredPathsMessage requestMsg = new GetAllSecuredPathsMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SecuredPathInfoListResponseMessage rspMessage = new SecuredPathInfoListResponseMessage();
            rspMessage.SecPathInfoList = mSecurityHandler.GetAllSecuredPaths(
                GetOrgId(),
                requestMsg.RepId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// This has the same shape as GetOidcSignInUrl: a Guid in, and sign-on info out in a
        /// SamlSignOnInfoMessage.
        /// </summary>
        INetworkMessage GetSamlSignOnInfo(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GuidMessage requestMsg = new GuidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SamlSignOnInfoMessage rspMessage = new SamlSignOnInfoMessage();
            rspMessage.SignOnInfo = mSecurityHandler.GetSamlSignOnInfo(
                GetOrgId(),
                requestMsg.Guid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// This is the batch form of GetNameFromSeid: an array of SEIDs in and a string array out,
        /// in one request instead of one per SEID.
        /// </summary>
        INetworkMessage GetNamesFromSeids(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetNamesFromSEIDsMessage requestMsg = new GetNamesFromSEIDsMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            StringArrayResponseMessage rspMessage = new StringArrayResponseMessage();
            rspMessage.Response = mSecurityHandler.GetNamesFromSEIDs(
                GetOrgId(),
                requestMsg.SEIDArray,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// Description and Lifetime come from the request. No owner is read, so the only user
        /// passed to the handler is the caller from CmCallContext.Current.
        /// </summary>
        INetworkMessage CreateAccessToken(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateAccessTokenMessage requestMsg = new CreateAccessTokenMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            AccessTokenInfoResponseMessage rspMessage = new AccessTokenInfoResponseMessage();
            rspMessage.AccessTokenInfo = mSecurityHandler.CreateAccessToken(
                GetOrgId(),
                requestMsg.Description,
                requestMsg.Lifetime,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// The Options read from the request are passed to the handler unchanged, and the handler's
        /// list comes back in an AccessTokenInfoListResponseMessage.
        /// </summary>
        INetworkMessage ListAccessTokens(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ListAccessTokensMessage requestMsg = new ListAccessTokensMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            AccessTokenInfoListResponseMessage rspMessage = new AccessTokenInfoListResponseMessage();
            rspMessage.AccessTokenInfoList = mSecurityHandler.ListAccessTokens(
                GetOrgId(),
                requestMsg.Options,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// The token is named by the Guid in the request, and the reply is an empty VoidMessage.
        /// </summary>
        INetworkMessage RevokeAccessToken(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GuidMessage requestMsg = new GuidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            mSecurityHandler.RevokeAccessToken(
                GetOrgId(),
                requestMsg.Guid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// This takes the token's Guid and sends back the SEID the handler returns, reusing
        /// SEIDMessage as the reply type.
        /// </summary>
        INetworkMessage RevealAccessToken(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GuidMessage requestMsg = new GuidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SEIDMessage rspMessage = new SEIDMessage();
            rspMessage.SEID = mSecurityHandler.RevealAccessToken(
                GetOrgId(),
                requestMsg.Guid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        /// <summary>
        /// The repository id is the only parameter. The handler's 64-bit result is sent back
        /// unchanged, without any conversion by the stub.
        /// </summary>
        INetworkMessage GetLastTreesSecurityModifiedTime(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLastTreesSecurityModifiedTimeMessage requestMsg = new GetLastTreesSecurityModifiedTimeMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            Int64ResponseMessage rspMessage = new Int64ResponseMessage();
            rspMessage.Response = mSecurityHandler.GetLastTreesSecurityModifiedTime(
                GetOrgId(),
                requestMsg.RepId,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage AddSeidsToAccessTokenAllowlist(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SEIDArrayMessage requestMsg = new SEIDArrayMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // The handler takes a List<SEID>, so the received array is copied into a new list in
            // the same order. For example, an array of three SEIDs becomes a three-element list,
            // and an empty array becomes an empty list that is still forwarded. A null array would
            // make the List constructor throw ArgumentNullException before the handler is called.
            mSecurityHandler.AddSeidsToAccessTokenAllowlist(
                GetOrgId(),
                new List<SEID>(requestMsg.SEIDArray),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage RemoveSeidsFromAccessTokenAllowlist(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SEIDArrayMessage requestMsg = new SEIDArrayMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // This uses the same array-to-list copy as AddSeidsToAccessTokenAllowlist, so the same
            // rules hold for empty and null arrays.
            mSecurityHandler.RemoveSeidsFromAccessTokenAllowlist(
                GetOrgId(),
                new List<SEID>(requestMsg.SEIDArray),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage GetAccessTokenAllowlist(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage requestMsg = new VoidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            SEIDArrayResponseMessage rspMessage = new SEIDArrayResponseMessage();
            // The handler's collection is converted with ToArray because the reply's SEIDArray
            // field is an array. For example, a two-SEID result becomes a two-element array in the
            // same order.
            rspMessage.SEIDArray = mSecurityHandler.GetAccessTokenAllowlist(
                GetOrgId(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName()).ToArray();
            return rspMessage;
        }

        /// <summary>
        /// The ACL, the permissions it gives and whether the caller owns the object go back in one
        /// response.
        /// </summary>
        INetworkMessage CalculateAcl(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CalculateAclMessage requestMsg = new CalculateAclMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // These three locals are declared without values because the handler fills them as out
            // parameters. C# guarantees all three are assigned once the call returns normally, so
            // every response field set below has a value. If the handler throws, no response is
            // built at all.
            AclInfo aclInfo;
            AclEntry[] calculatedPermissions;
            bool bIsOwner;

            // Like the ACL writes above, this passes the current transaction, and its three
            // results come back only through the out parameters.
            mSecurityHandler.CalculateAcl(
                GetOrgId(),
                requestMsg.ObjInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName(),
                out aclInfo,
                out calculatedPermissions,
                out bIsOwner);

            CalculateAclResponseMessage rspMessage = new CalculateAclResponseMessage();
            rspMessage.AclInfo = aclInfo;
            rspMessage.CalculatedPermissions = calculatedPermissions;
            rspMessage.IsOwner = bIsOwner;
            return rspMessage;
        }

        /// <summary>
        /// This turns the organization from CmCallContext.Current into the uint passed as the first
        /// argument to every handler call. It is called once per request method and caches nothing,
        /// so each request resolves its own organization.
        /// </summary>
        uint GetOrgId()
        {
            return mGetOrganizationId.Get(CmCallContext.Current.GetOrganization());
        }

        /// <summary>
        /// Server side of an Active Directory negotiation over the connection's stream. Handed in
        /// by the server through StubList.SetNegotiateActiveDirectory.
        /// </summary>
        public interface INegotiateActiveDirectory
        {
            void CreateStream(System.IO.Stream innerStream, bool leaveInnerStreamOpen);

            void AuthenticateAsServer();

            string GetRemoteIdentityName();

            int ReadByte();

            void CloseStream();
        }

        readonly INegotiateActiveDirectory mNegotiateActiveDirectory;
        /// <summary>
        /// This holds the bounds set once in the constructor, and it is read only by Handles.
        /// </summary>
        readonly MethodRange mMethodRange;
        /// <summary>
        /// This is the one handler that every request method in the stub forwards its decoded
        /// request to.
        /// </summary>
        readonly IServerSecurityHandler mSecurityHandler;
        /// <summary>
        /// This is used only by GetOrgId, to map the call context's organization to a numeric id.
        /// </summary>
        readonly IGetOrganizationId mGetOrganizationId;
    }
}
