/*
 * Forwards each ISecurityHandler operation to a remote server as one request and response. Each
 * method fills a request message from its arguments, creates an empty response message of the type
 * that call expects, and passes both to IInvokeMethod.Invoke with a PlasticMethods id and the
 * stored PlasticServer. Once Invoke returns, the method returns a field read from the response, or
 * returns nothing. The only state is the two readonly references set by the constructor, so calls
 * are independent and can come in any order. CheckPermission is the one member that throws without
 * contacting the server.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client side of ISecurityHandler: each call is one request and response with the server.
    /// </summary>
    public class SecurityHandlerProxy : ISecurityHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Keeps the target server and the invoker for the whole life of the proxy. Every call
        /// later uses the same pair, and the constructor itself sends nothing.
        /// </summary>
        public SecurityHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// All four permission sets and the SEID are copied into the message unchanged. How
        /// granted, denied and the override sets combine is left to the receiving side.
        /// </summary>
        void ISecurityHandler.SetPermissions(ObjectInfo obj, SEID seid, Permissions granted, Permissions denied, Permissions overrideGranted, Permissions overrideDenied)
        {
            SetPermissionsMessage request = new SetPermissionsMessage();
            request.ObjInfo = obj;
            request.SEID = seid;
            request.PermissionsGranted = granted;
            request.PermissionsDenied = denied;
            request.PermissionsOverrideGranted = overrideGranted;
            request.PermissionsOverrideDenied = overrideDenied;

            // A response object is built even though no data comes back, because Invoke always
            // takes both a request and a response. Every void method in this class follows the
            // same pattern.
            VoidMessage response = new VoidMessage();

            // Nothing here catches exceptions, so any exception thrown by Invoke reaches the
            // caller of SetPermissions directly.
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.SetPermissions, request, response);
        }

        /// <summary>
        /// Only the object and the SEID are sent. This call carries no permission values, unlike
        /// SetPermissions.
        /// </summary>
        void ISecurityHandler.RemovePermissions(ObjectInfo obj, SEID seid)
        {
            RemovePermissionsMessage request = new RemovePermissionsMessage();
            request.ObjInfo = obj;
            request.SEID = seid;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.RemovePermissions, request, response);
        }

        /// <summary>
        /// The caller's bCopy flag is sent as the message's Copy field, with no change to its
        /// value.
        /// </summary>
        void ISecurityHandler.RemoveInheritance(ObjectInfo obj, bool bCopy)
        {
            RemoveInheritanceMessage request = new RemoveInheritanceMessage();
            request.ObjInfo = obj;
            request.Copy = bCopy;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.RemoveInheritance, request, response);
        }

        /// <summary>
        /// The object, the parent ACL owner and the bClearPermissions flag go out in a single
        /// message. They are never sent as separate calls.
        /// </summary>
        void ISecurityHandler.AddInheritance(ObjectInfo obj, ObjectInfo parentAclOwnerObj, bool bClearPermissions)
        {
            AddInheritanceMessage request = new AddInheritanceMessage();
            request.ObjInfo = obj;
            request.ParentAclOwnerObj = parentAclOwnerObj;
            request.ClearPermissions = bClearPermissions;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.AddInheritance, request, response);
        }

        /// <summary>
        /// All three ObjectInfo arguments travel in one ReplaceInheritanceMessage, in the fields
        /// ObjInfo, SrcObjInfo and DstObjInfo.
        /// </summary>
        void ISecurityHandler.ReplaceInheritance(ObjectInfo obj, ObjectInfo srcObj, ObjectInfo dstObj)
        {
            ReplaceInheritanceMessage request = new ReplaceInheritanceMessage();
            request.ObjInfo = obj;
            request.SrcObjInfo = srcObj;
            request.DstObjInfo = dstObj;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ReplaceInheritance, request, response);
        }

        /// <summary>
        /// The long that is returned is the Response field of the Int64ResponseMessage, read after
        /// Invoke has completed.
        /// </summary>
        long ISecurityHandler.SetOwner(ObjectInfo obj, SEID owner)
        {
            SetOwnerMessage request = new SetOwnerMessage();
            request.ObjInfo = obj;
            request.Owner = owner;

            Int64ResponseMessage response = new Int64ResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.SetOwner, request, response);

            return response.Response;
        }

        /// <summary>
        /// SEIDMessage is the response type here, while ActivateUser, DeactivateUser and the SEID
        /// lookups use it as their request. The same message class therefore serves in both
        /// directions.
        /// </summary>
        SEID ISecurityHandler.GetOwner(ObjectInfo obj)
        {
            GetOwnerMessage request = new GetOwnerMessage();
            request.ObjInfo = obj;

            SEIDMessage response = new SEIDMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetOwner, request, response);

            return response.SEID;
        }

        /// <summary>
        /// The protocol has no request for this check, so it is answered as a method the server
        /// does not serve.
        /// </summary>
        bool ISecurityHandler.CheckPermission(ObjectInfo obj, SEID seid, Permissions permissions)
        {
            // No request is built and Invoke is never called, so a caller of CheckPermission gets
            // this exception every time, without any traffic to the server.
            throw new MethodVersion.MethodNotFoundException(
                (ushort)PlasticMethods.Unknow);
        }

        /// <summary>
        /// GetSecurityMembers, GetUsers and GetGroups build the same request and response types.
        /// The only difference between them is the PlasticMethods id passed to Invoke.
        /// </summary>
        SecurityMember[] ISecurityHandler.GetSecurityMembers(string pattern)
        {
            GetSecurityMembersFromPattern request = new GetSecurityMembersFromPattern();
            request.Pattern = pattern;

            SecurityMemberArrayResponseMessage response = new SecurityMemberArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetSecurityMembers, request, response);

            return response.SecMemberArray;
        }

        /// <summary>
        /// The request and response are built exactly as in GetSecurityMembers. Only the GetUsers
        /// method id changes what the server is asked for.
        /// </summary>
        SecurityMember[] ISecurityHandler.GetUsers(string pattern)
        {
            GetSecurityMembersFromPattern request = new GetSecurityMembersFromPattern();
            request.Pattern = pattern;

            SecurityMemberArrayResponseMessage response = new SecurityMemberArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetUsers, request, response);

            return response.SecMemberArray;
        }

        /// <summary>
        /// The request and response are built exactly as in GetSecurityMembers. Only the GetGroups
        /// method id changes what the server is asked for.
        /// </summary>
        SecurityMember[] ISecurityHandler.GetGroups(string pattern)
        {
            GetSecurityMembersFromPattern request = new GetSecurityMembersFromPattern();
            request.Pattern = pattern;

            SecurityMemberArrayResponseMessage response = new SecurityMemberArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetGroups, request, response);

            return response.SecMemberArray;
        }

        /// <summary>
        /// The group name and the recursion flag are both forwarded. Whether nested group members
        /// are expanded depends on the flag and on how the server handles it.
        /// </summary>
        SecurityMember[] ISecurityHandler.GetGroupMembers(string name, bool solveGroupMembersRecursively)
        {
            GetGroupSecurityMembers request = new GetGroupSecurityMembers();
            request.GroupName = name;
            request.SolveGroupMembersRecursively = solveGroupMembersRecursively;

            SecurityMemberArrayResponseMessage response = new SecurityMemberArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetGroupSecurityMembers, request, response);

            return response.SecMemberArray;
        }

        /// <summary>
        /// A single SecurityMember comes back, read from the SecurityMember field of the response.
        /// </summary>
        SecurityMember ISecurityHandler.GetSecurityMemberFromName(string name)
        {
            GetSecurityMemberFromNameMessage request = new GetSecurityMemberFromNameMessage();
            request.Name = name;

            SecurityMemberResponseMessage response = new SecurityMemberResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetSecurityMemberFromName, request, response);

            return response.SecurityMember;
        }

        SEID[] ISecurityHandler.GetActiveUsers()
        {
            // The call takes no arguments, but Invoke still needs a request object, so an empty
            // VoidMessage is sent.
            VoidMessage request = new VoidMessage();

            SEIDArrayResponseMessage response = new SEIDArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetActiveUsers, request, response);

            return response.SEIDArray;
        }

        /// <summary>
        /// This is built the same way as GetActiveUsers. Only the method id differs, and the result
        /// comes from the same SEIDArray field.
        /// </summary>
        SEID[] ISecurityHandler.GetInactiveUsers()
        {
            VoidMessage request = new VoidMessage();

            SEIDArrayResponseMessage response = new SEIDArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetInactiveUsers, request, response);

            return response.SEIDArray;
        }

        /// <summary>
        /// The method id used is PlasticMethods.GetMaxUsersNumber, whose name differs from the
        /// interface member name. The int result is read from the Int32 field of the response.
        /// </summary>
        int ISecurityHandler.GetMaxUserNumber()
        {
            VoidMessage request = new VoidMessage();

            Int32Message response = new Int32Message();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetMaxUsersNumber, request, response);

            return response.Int32;
        }

        /// <summary>
        /// The SEID is wrapped in a SEIDMessage with no other field set. DeactivateUser builds an
        /// identical request and differs only in the method id.
        /// </summary>
        void ISecurityHandler.ActivateUser(SEID seid)
        {
            SEIDMessage request = new SEIDMessage();
            request.SEID = seid;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ActivateUser, request, response);
        }

        /// <summary>
        /// The answer is the Response field of the BoolResponseMessage, read after Invoke returns.
        /// </summary>
        bool ISecurityHandler.IsAdministrator(SEID seid)
        {
            SEIDMessage request = new SEIDMessage();
            request.SEID = seid;

            BoolResponseMessage response = new BoolResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.IsAdministrator, request, response);

            return response.Response;
        }

        /// <summary>
        /// The request is identical to the one in ActivateUser. The DeactivateUser method id alone
        /// selects the opposite action.
        /// </summary>
        void ISecurityHandler.DeactivateUser(SEID seid)
        {
            SEIDMessage request = new SEIDMessage();
            request.SEID = seid;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.DeactivateUser, request, response);
        }

        /// <summary>
        /// The old and new passwords are sent together in one message. No user argument is sent, so
        /// the message identifies no account.
        /// </summary>
        void ISecurityHandler.ChangeUserPassword(string oldPassword, string newPassword)
        {
            ChangeUserPasswordMessage request = new ChangeUserPasswordMessage();
            request.OldPassword = oldPassword;
            request.NewPassword = newPassword;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ChangeUserPassword, request, response);
        }

        /// <summary>
        /// The state Guid is sent in a GuidMessage. The same request type is used by
        /// GetSamlSignOnInfo, RevealAccessToken and RevokeAccessToken.
        /// </summary>
        OidcSignInInfo ISecurityHandler.GetOidcSignInUrl(Guid state)
        {
            GuidMessage request = new GuidMessage();
            request.Guid = state;

            OidcSignInInfoMessage response = new OidcSignInInfoMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetOidcSignInUrl, request, response);

            return response.SignInInfo;
        }

        /// <summary>
        /// Only the Guid is sent. The SAML information returned is the SignOnInfo field of the
        /// response.
        /// </summary>
        SamlSignOnInfo ISecurityHandler.GetSamlSignOnInfo(Guid id)
        {
            GuidMessage request = new GuidMessage();
            request.Guid = id;

            SamlSignOnInfoMessage response = new SamlSignOnInfoMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetSamlSignOnInfo, request, response);

            return response.SignOnInfo;
        }

        /// <summary>
        /// The user name and password travel in a single GetSEIDMessage, and the resulting SEID is
        /// read from a SEIDMessage response.
        /// </summary>
        SEID ISecurityHandler.GetSEID(string user, string password)
        {
            GetSEIDMessage request = new GetSEIDMessage();
            request.User = user;
            request.Password = password;

            SEIDMessage response = new SEIDMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetSeid, request, response);

            return response.SEID;
        }

        /// <summary>
        /// This does the reverse of GetSEIDFromName. A SEID goes out, and the name comes back in
        /// the Str field of a StringMessage.
        /// </summary>
        string ISecurityHandler.GetNameFromSEID(SEID seid)
        {
            SEIDMessage request = new SEIDMessage();
            request.SEID = seid;

            StringMessage response = new StringMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetNameFromSeid, request, response);

            return response.Str;
        }

        /// <summary>
        /// The caller's array is assigned to the message directly, without building a new array.
        /// The names are the Response field of the StringArrayResponseMessage.
        /// </summary>
        string[] ISecurityHandler.GetNamesFromSEIDs(SEID[] seids)
        {
            GetNamesFromSEIDsMessage request = new GetNamesFromSEIDsMessage();
            request.SEIDArray = seids;

            StringArrayResponseMessage response = new StringArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetNamesFromSeids, request, response);

            return response.Response;
        }

        /// <summary>
        /// The bIsGroup flag is sent along with the name, so the same name can be looked up either
        /// as a user or as a group.
        /// </summary>
        SEID ISecurityHandler.GetSEIDFromName(string name, bool bIsGroup)
        {
            GetSEIDFromNameMessage request = new GetSEIDFromNameMessage();
            request.Name = name;
            request.IsGroup = bIsGroup;

            SEIDMessage response = new SEIDMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetSeidFromName, request, response);

            return response.SEID;
        }

        /// <summary>
        /// The repository, path, tag and branch id array are all sent in one message. The created
        /// entry comes back as a SecuredPathInfo.
        /// </summary>
        SecuredPathInfo ISecurityHandler.CreateSecuredPath(RepId repId, string path, string tag, long[] brIds)
        {
            CreateSecuredPathMessage request = new CreateSecuredPathMessage();
            request.RepId = repId;
            request.Path = path;
            request.Tag = tag;
            request.BrIds = brIds;

            SecuredPathInfoResponseMessage response = new SecuredPathInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateSecuredPath, request, response);

            return response.SecuredPathInfo;
        }

        /// <summary>
        /// An existing secured path is identified by repId and secPathId, and only its branch id
        /// array is sent to be updated.
        /// </summary>
        SecuredPathInfo ISecurityHandler.UpdateSecuredPath(RepId repId, long secPathId, long[] brIds)
        {
            UpdateSecuredPathMessage request = new UpdateSecuredPathMessage();
            request.RepId = repId;
            request.SecuredPathId = secPathId;
            request.BrIds = brIds;

            SecuredPathInfoResponseMessage response = new SecuredPathInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.UpdateSecuredPath, request, response);

            return response.SecuredPathInfo;
        }

        /// <summary>
        /// This takes the same four inputs as CreateSecuredPath, but it returns a list.
        /// GetAllSecuredPaths, by contrast, sends only the repository id.
        /// </summary>
        IList<SecuredPathInfo> ISecurityHandler.GetSecuredPaths(RepId repId, string path, string tag, long[] brIds)
        {
            GetSecuredPathsMessage request = new GetSecuredPathsMessage();
            request.RepId = repId;
            request.Path = path;
            request.Tag = tag;
            request.BrIds = brIds;

            SecuredPathInfoListResponseMessage response = new SecuredPathInfoListResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetSecuredPaths, request, response);

            return response.SecPathInfoList;
        }

        /// <summary>
        /// A single secured path is fetched by repository and id, and it uses the same response
        /// type as CreateSecuredPath and UpdateSecuredPath.
        /// </summary>
        SecuredPathInfo ISecurityHandler.GetSecuredPath(RepId repId, long secPathId)
        {
            GetSecuredPathMessage request = new GetSecuredPathMessage();
            request.RepId = repId;
            request.SecuredPathId = secPathId;

            SecuredPathInfoResponseMessage response = new SecuredPathInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetSecuredPath, request, response);

            return response.SecuredPathInfo;
        }

        /// <summary>
        /// The repository and the secured path id identify what is removed. Nothing is returned.
        /// </summary>
        void ISecurityHandler.DeleteSecuredPath(RepId repId, long secPathId)
        {
            DeleteSecuredPathMessage request = new DeleteSecuredPathMessage();
            request.RepId = repId;
            request.SecuredPathId = secPathId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.DeleteSecuredPath, request, response);
        }

        /// <summary>
        /// Only the RepId is sent, with no path, tag or branch filter, and the list is read from
        /// SecPathInfoList.
        /// </summary>
        IList<SecuredPathInfo> ISecurityHandler.GetAllSecuredPaths(RepId repId)
        {
            GetAllSecuredPathsMessage request = new GetAllSecuredPathsMessage();
            request.RepId = repId;

            SecuredPathInfoListResponseMessage response = new SecuredPathInfoListResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetAllSecuredPaths, request, response);

            return response.SecPathInfoList;
        }

        /// <summary>
        /// The lifetime is a nullable TimeSpan and is passed through as given, including null.
        /// </summary>
        AccessTokenInfo ISecurityHandler.CreateAccessToken(string description, TimeSpan? lifetime)
        {
            CreateAccessTokenMessage request = new CreateAccessTokenMessage();
            request.Description = description;
            request.Lifetime = lifetime;

            AccessTokenInfoResponseMessage response = new AccessTokenInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateAccessToken, request, response);

            return response.AccessTokenInfo;
        }

        /// <summary>
        /// The options object is sent as it is. The token list comes back in the
        /// AccessTokenInfoList field.
        /// </summary>
        List<AccessTokenInfo> ISecurityHandler.ListAccessTokens(ListAccessTokensOptions options)
        {
            ListAccessTokensMessage request = new ListAccessTokensMessage();
            request.Options = options;

            AccessTokenInfoListResponseMessage response = new AccessTokenInfoListResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ListAccessTokens, request, response);

            return response.AccessTokenInfoList;
        }

        /// <summary>
        /// The token's Guid goes out, and the answer is a SEID rather than token data.
        /// </summary>
        SEID ISecurityHandler.RevealAccessToken(Guid accessTokenId)
        {
            GuidMessage request = new GuidMessage();
            request.Guid = accessTokenId;

            SEIDMessage response = new SEIDMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.RevealAccessToken, request, response);

            return response.SEID;
        }

        /// <summary>
        /// Like RevealAccessToken, this sends only the token Guid, but it expects no data back.
        /// </summary>
        void ISecurityHandler.RevokeAccessToken(Guid accessTokenId)
        {
            GuidMessage request = new GuidMessage();
            request.Guid = accessTokenId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.RevokeAccessToken, request, response);
        }

        void ISecurityHandler.AddSeidsToAccessTokenAllowlist(List<SEID> seid)
        {
            SEIDArrayMessage request = new SEIDArrayMessage();
            // The list is copied into an array for the message. A null list throws here before any
            // request is sent, and an empty list sends an empty array.
            request.SEIDArray = seid.ToArray();

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.AddSeidsToAccessTokenAllowlist, request, response);
        }

        void ISecurityHandler.RemoveSeidsFromAccessTokenAllowlist(List<SEID> seid)
        {
            // This converts the list the same way as AddSeidsToAccessTokenAllowlist. Only the
            // method id differs.
            SEIDArrayMessage request = new SEIDArrayMessage();
            request.SEIDArray = seid.ToArray();

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.RemoveSeidsFromAccessTokenAllowlist, request, response);
        }

        List<SEID> ISecurityHandler.GetAccessTokenAllowlist()
        {
            VoidMessage request = new VoidMessage();

            SEIDArrayResponseMessage response = new SEIDArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetAccessTokenAllowlist, request, response);

            // The response array is copied into a new List. Changing the returned list does not
            // affect the response, and a null SEIDArray would make the List constructor throw.
            return new List<SEID>(response.SEIDArray);
        }

        /// <summary>
        /// The long is returned as the server sends it, read from the Int64ResponseMessage Response
        /// field.
        /// </summary>
        long ISecurityHandler.GetLastTreesSecurityModifiedTime(RepId repId)
        {
            GetLastTreesSecurityModifiedTimeMessage request = new GetLastTreesSecurityModifiedTimeMessage();
            request.RepId = repId;

            Int64ResponseMessage response = new Int64ResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetLastTreesSecurityModifiedTime, request, response);

            return response.Response;
        }

        /// <summary>
        /// All three out values come from one response. They are assigned only after Invoke
        /// returns, so if Invoke throws the caller never sees any of them.
        /// </summary>
        void ISecurityHandler.CalculateAcl(
            ObjectInfo obj,
            out AclInfo aclInfo,
            out AclEntry[] calculatedPermissions,
            out bool bIsOwner)
        {
            CalculateAclMessage request = new CalculateAclMessage();
            request.ObjInfo = obj;

            CalculateAclResponseMessage response = new CalculateAclResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CalculateAcl, request, response);

            // The ACL info, the calculated entries and the owner flag are copied from the response
            // fields in this order.
            aclInfo = response.AclInfo;
            calculatedPermissions = response.CalculatedPermissions;
            bIsOwner = response.IsOwner;
        }

        /// <summary>
        /// The invoker held by this proxy is exposed, so other code can reach the same
        /// IInvokeMethod the security calls use.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        /// <summary>
        /// This is the server argument passed on every Invoke call. It is set only in the
        /// constructor.
        /// </summary>
        readonly PlasticServer mServer;
        /// <summary>
        /// This is the transport used by every method except CheckPermission, and it is also what
        /// GetInvokeMethod returns.
        /// </summary>
        readonly IInvokeMethod mInvokeMethod;
    }
}
