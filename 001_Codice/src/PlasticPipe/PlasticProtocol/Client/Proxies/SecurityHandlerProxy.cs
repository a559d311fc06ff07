using PlasticPipe.PlasticProtocol.Messages;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client-side implementation of ISecurityHandler: every member builds one request message,
    /// sends it through the transport to mServer, and copies the result fields out of the reply. No
    /// state is cached between calls, so each call is one round trip and two calls may see
    /// different server state.
    /// </summary>
    public class SecurityHandlerProxy : ISecurityHandler, IPlasticProtocolProxy
    {
        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;

        /// <summary>
        /// Neither argument is checked here; a null server or transport only shows up when the
        /// first call reaches InvokeMethod.
        /// </summary>
        public SecurityHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        void ISecurityHandler.SetPermissions(
            ObjectInfo obj,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied)
        {
            SetPermissionsMessage request = new SetPermissionsMessage();
            request.ObjInfo = obj;
            request.SEID = seid;
            request.PermissionsGranted = granted;
            request.PermissionsDenied = denied;
            request.PermissionsOverrideGranted = overrideGranted;
            request.PermissionsOverrideDenied = overrideDenied;

            // Operations with no result still pass a VoidMessage, because InvokeMethod always
            // takes a response object to fill in.
            VoidMessage response = new VoidMessage();

            // The PlasticMethods value picks the server operation, and the request and response
            // types must be the ones that operation expects on the wire. Pairing a method id with
            // the wrong message type breaks reading the reply, not the compile.
            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.SetPermissions,
                request,
                response);
        }

        void ISecurityHandler.RemovePermissions(ObjectInfo obj, SEID seid)
        {
            RemovePermissionsMessage request = new RemovePermissionsMessage();
            request.ObjInfo = obj;
            request.SEID = seid;
            
            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.RemovePermissions,
                request,
                response);
        }

        /// <summary>
        /// The three out values are copied from one reply after InvokeMethod returns, so the ACL,
        /// the calculated entries and the owner flag all come from the same server answer. If
        /// InvokeMethod throws, the out values are never assigned and the caller gets the
        /// exception.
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
                mServer,
                PlasticMethods.CalculateAcl,
                request,
                response);

            aclInfo = response.AclInfo;
            calculatedPermissions = response.CalculatedPermissions;
            bIsOwner = response.IsOwner;
        }

        // AddInheritance & RemoveInheritance
        void ISecurityHandler.RemoveInheritance(ObjectInfo obj, bool bCopy)
        {
            RemoveInheritanceMessage request = new RemoveInheritanceMessage();
            request.ObjInfo = obj;
            request.Copy = bCopy;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.RemoveInheritance,
                request,
                response);
        }

        /// <summary>
        /// parentAclOwnerObj is sent as a separate field from obj, so the object and the one whose
        /// ACL it inherits are passed independently. bClearPermissions is sent as is.
        /// </summary>
        void ISecurityHandler.AddInheritance(ObjectInfo obj, ObjectInfo parentAclOwnerObj, bool bClearPermissions)
        {
            AddInheritanceMessage request = new AddInheritanceMessage();
            request.ObjInfo = obj;
            request.ParentAclOwnerObj = parentAclOwnerObj;
            request.ClearPermissions = bClearPermissions;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.AddInheritance,
                request,
                response);
        }

        /// <summary>
        /// Three objects travel in one request: the object being changed and the source and
        /// destination objects of the inheritance being replaced.
        /// </summary>
        void ISecurityHandler.ReplaceInheritance(
            ObjectInfo obj,
            ObjectInfo srcObj,
            ObjectInfo dstObj)
        {
            ReplaceInheritanceMessage request = new ReplaceInheritanceMessage();
            request.ObjInfo = obj;
            request.SrcObjInfo = srcObj;
            request.DstObjInfo = dstObj;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.ReplaceInheritance,
                request,
                response);
        }

        /// <summary>
        /// The long returned is the raw value from the server's Int64 reply; this class gives it no
        /// meaning.
        /// </summary>
        long ISecurityHandler.SetOwner(ObjectInfo obj, SEID owner)
        {
            SetOwnerMessage request = new SetOwnerMessage();
            request.ObjInfo = obj;
            request.Owner = owner;

            Int64ResponseMessage response = new Int64ResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.SetOwner,
                request,
                response);

            return response.Response;
        }

        SEID ISecurityHandler.GetOwner(ObjectInfo obj)
        {
            GetOwnerMessage request = new GetOwnerMessage();
            request.ObjInfo = obj;

            SEIDMessage response = new SEIDMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetOwner,
                request,
                response);

            return response.SEID;
        }

        /// <summary>
        /// GetSecurityMembers, GetUsers and GetGroups send the same request type with the pattern
        /// and differ only in the method id, so the server decides which kinds of member match. The
        /// pattern is passed unchanged; this side gives no meaning to empty or null.
        /// </summary>
        SecurityMember[] ISecurityHandler.GetSecurityMembers(string pattern)
        {
            GetSecurityMembersFromPattern request = new GetSecurityMembersFromPattern();
            request.Pattern = pattern;

            SecurityMemberArrayResponseMessage response = new SecurityMemberArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetSecurityMembers,
                request,
                response);

            return response.SecMemberArray;
        }

        SecurityMember[] ISecurityHandler.GetUsers(string pattern)
        {
            GetSecurityMembersFromPattern request = new GetSecurityMembersFromPattern();
            request.Pattern = pattern;

            SecurityMemberArrayResponseMessage response = new SecurityMemberArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetUsers,
                request,
                response);

            return response.SecMemberArray;
        }

        SecurityMember[] ISecurityHandler.GetGroups(string pattern)
        {
            GetSecurityMembersFromPattern request = new GetSecurityMembersFromPattern();
            request.Pattern = pattern;

            SecurityMemberArrayResponseMessage response = new SecurityMemberArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetGroups,
                request,
                response);

            return response.SecMemberArray;
        }

        SecurityMember ISecurityHandler.GetSecurityMemberFromName(string name)
        {
            GetSecurityMemberFromNameMessage request = new GetSecurityMemberFromNameMessage();
            request.Name = name;

            SecurityMemberResponseMessage response = new SecurityMemberResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetSecurityMemberFromName,
                request,
                response);

            return response.SecurityMember;
        }

        /// <summary>
        /// Active and inactive user lists both take an empty VoidMessage as request and get back a
        /// SEID array; only the method id tells them apart.
        /// </summary>
        SEID[] ISecurityHandler.GetActiveUsers()
        {
            VoidMessage request = new VoidMessage();

            SEIDArrayResponseMessage response = new SEIDArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetActiveUsers,
                request,
                response);

            return response.SEIDArray;
        }

        SEID[] ISecurityHandler.GetInactiveUsers()
        {
            VoidMessage request = new VoidMessage();

            SEIDArrayResponseMessage response = new SEIDArrayResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetInactiveUsers,
                request,
                response);

            return response.SEIDArray;
        }

        /// <summary>
        /// The method id here is PlasticMethods.GetMaxUsersNumber, which is spelled differently
        /// from the member name.
        /// </summary>
        int ISecurityHandler.GetMaxUserNumber()
        {
            VoidMessage request = new VoidMessage();

            Int32Message response = new Int32Message();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetMaxUsersNumber,
                request,
                response);

            return response.Int32;
        }

        /// <summary>
        /// ActivateUser, IsAdministrator and DeactivateUser all send a bare SEIDMessage; the same
        /// message type is also used as a reply elsewhere in this class.
        /// </summary>
        void ISecurityHandler.ActivateUser(SEID seid)
        {
            SEIDMessage request = new SEIDMessage();
            request.SEID = seid;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.ActivateUser,
                request,
                response);
        }

        bool ISecurityHandler.IsAdministrator(SEID seid)
        {
            SEIDMessage request = new SEIDMessage();
            request.SEID = seid;

            BoolResponseMessage response = new BoolResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.IsAdministrator,
                request,
                response);

            return response.Response;
        }

        void ISecurityHandler.DeactivateUser(SEID seid)
        {
            SEIDMessage request = new SEIDMessage();
            request.SEID = seid;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.DeactivateUser,
                request,
                response);
        }

        /// <summary>
        /// Only the old and new passwords are sent; no user is named, so the server applies the
        /// change to the user behind the connection.
        /// </summary>
        void ISecurityHandler.ChangeUserPassword(string oldPassword, string newPassword)
        {
            ChangeUserPasswordMessage request = new ChangeUserPasswordMessage();
            request.OldPassword = oldPassword;
            request.NewPassword = newPassword;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.ChangeUserPassword,
                request,
                response);
        }

        /// <summary>
        /// User name and password are sent together in one request, and the reply holds the
        /// resulting SEID.
        /// </summary>
        SEID ISecurityHandler.GetSEID(string user, string password)
        {
            GetSEIDMessage request = new GetSEIDMessage();
            request.User = user;
            request.Password = password;

            SEIDMessage response = new SEIDMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetSeid,
                request,
                response);

            return response.SEID;
        }

        string ISecurityHandler.GetNameFromSEID(SEID seid)
        {
            SEIDMessage request = new SEIDMessage();
            request.SEID = seid;

            StringMessage response = new StringMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetNameFromSeid,
                request,
                response);

            return response.Str;
        }

        /// <summary>
        /// bIsGroup is sent with the name so the server can tell a user from a group that share the
        /// same name.
        /// </summary>
        SEID ISecurityHandler.GetSEIDFromName(string name, bool bIsGroup)
        {
            GetSEIDFromNameMessage request = new GetSEIDFromNameMessage();
            request.Name = name;
            request.IsGroup = bIsGroup;

            SEIDMessage response = new SEIDMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetSeidFromName,
                request,
                response);

            return response.SEID;
        }

        /// <summary>
        /// brIds is forwarded as the given LongArray; the reply carries the SecuredPathInfo the
        /// server created.
        /// </summary>
        SecuredPathInfo ISecurityHandler.CreateSecuredPath(
            long repId,
            string path,
            string tag,
            LongArray brIds)
        {
            CreateSecuredPathMessage request = new CreateSecuredPathMessage();
            request.RepId = repId;
            request.Path = path;
            request.Tag = tag;
            request.BrIds = brIds;

            SecuredPathInfoResponseMessage response = new SecuredPathInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.CreateSecuredPath,
                request,
                response);

            return response.SecuredPathInfo;
        }

        /// <summary>
        /// Only the branch id list can be changed through this call; path and tag are set at
        /// creation.
        /// </summary>
        SecuredPathInfo ISecurityHandler.UpdateSecuredPath(
            long repId,
            long secPathId,
            LongArray brIds)
        {
            UpdateSecuredPathMessage request = new UpdateSecuredPathMessage();
            request.RepId = repId;
            request.SecuredPathId = secPathId;
            request.BrIds = brIds;

            SecuredPathInfoResponseMessage response = new SecuredPathInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.UpdateSecuredPath,
                request,
                response);

            return response.SecuredPathInfo;
        }

        /// <summary>
        /// Path, tag and branch ids are forwarded as filters. Whatever the server returns,
        /// including an empty list, goes to the caller unchanged.
        /// </summary>
        System.Collections.Generic.IList<SecuredPathInfo> ISecurityHandler.GetSecuredPaths(
            long repId,
            string path,
            string tag,
            LongArray brIds)
        {
            GetSecuredPathsMessage request = new GetSecuredPathsMessage();
            request.RepId = repId;
            request.Path = path;
            request.Tag = tag;
            request.BrIds = brIds;

            SecuredPathInfoListResponseMessage response = new SecuredPathInfoListResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetSecuredPaths,
                request,
                response);

            return response.SecPathInfoList;
        }

        /// <summary>
        /// The secured path is addressed by repository id plus secured path id; both are sent in
        /// every get, update and delete.
        /// </summary>
        SecuredPathInfo ISecurityHandler.GetSecuredPath(long repId, long secPathId)
        {
            GetSecuredPathMessage request = new GetSecuredPathMessage();
            request.RepId = repId;
            request.SecuredPathId = secPathId;

            SecuredPathInfoResponseMessage response = new SecuredPathInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetSecuredPath,
                request,
                response);

            return response.SecuredPathInfo;
        }

        void ISecurityHandler.DeleteSecuredPath(long repId, long secPathId)
        {
            DeleteSecuredPathMessage request = new DeleteSecuredPathMessage();
            request.RepId = repId;
            request.SecuredPathId = secPathId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.DeleteSecuredPath,
                request,
                response);
        }

        /// <summary>
        /// Needs only the repository id, unlike GetSecuredPaths, which also sends path, tag and
        /// branch filters.
        /// </summary>
        System.Collections.Generic.IList<SecuredPathInfo> ISecurityHandler.GetAllSecuredPaths(long repId)
        {
            GetAllSecuredPathsMessage request = new GetAllSecuredPathsMessage();
            request.RepId = repId;

            SecuredPathInfoListResponseMessage response = new SecuredPathInfoListResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetAllSecuredPaths,
                request,
                response);

            return response.SecPathInfoList;
        }

        /// <summary>
        /// Returns the same transport every method here uses, so a caller can reach the connection
        /// this proxy talks through.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }
    }
}
