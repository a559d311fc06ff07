/*
 * Three adapters let code written against the IAttributeHandler, IBranchHandler and IInfoHandler
 * interfaces reach server handlers that take the request context as explicit arguments. Each
 * explicit interface method reads the ambient CmCallContext.Current and turns its organization
 * name into an id through Organizations.GetOrganizationIdFromName and
 * Organizations.GetIfConfigured(). It then forwards that id, the caller's own arguments, and the
 * context values the server method expects. Beyond the wrapped handler set in the constructor, the
 * adapters keep no state, so a call context must already be set up for the current request before
 * any method runs. Attribute and branch calls pass the current transaction; info calls do not.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using PlasticPipe.Certificates;

namespace Codice.CM.Server.ExternalHandlerAdapters
{
    /// <summary>
    /// Forwards attribute operations to an IServerAttributeHandler. Only CreateAttribute and
    /// AddAttributesToObjects also pass the context author, placed just before the transaction.
    /// Deletes, renames and reads pass only transaction, user and machine name after the
    /// organization id and the caller's arguments.
    /// </summary>
    class AttributeHandlerServerAdapter : IAttributeHandler
    {
        /// <summary>
        /// Stores the handler with no null check. A null argument shows up only as a
        /// NullReferenceException on the first forwarded call, not here.
        /// </summary>
        internal AttributeHandlerServerAdapter(
            IServerAttributeHandler serverAttributeHandler)
        {
            mServerAttributeHandler = serverAttributeHandler;
        }

        /// <summary>
        /// The organization id is resolved again on every call rather than cached. Each call
        /// therefore uses whatever organization CmCallContext.Current names at that moment, and a
        /// call made outside a request context has nothing to resolve.
        /// </summary>
        AttributeInfo IAttributeHandler.CreateAttribute(
            RepId repId,
            AttributeInfo attrInfo)
        {
            // The arguments go in this order: organization id, repId, attrInfo, author,
            // transaction, user, machine name. The server method's parameters must follow the same
            // order, since the adapter passes them by position.
            return mServerAttributeHandler.CreateAttribute(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, attrInfo,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Unlike creation, deletion carries no author; only the transaction, user and machine name
        /// follow repId and attributeId.
        /// </summary>
        void IAttributeHandler.DeleteAttribute(RepId repId, long attributeId)
        {
            mServerAttributeHandler.DeleteAttribute(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, attributeId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// newName is forwarded exactly as given; the adapter does no trimming, emptiness check or
        /// duplicate check on it.
        /// </summary>
        void IAttributeHandler.RenameAttribute(
            RepId repId,
            long attributeId,
            string newName)
        {
            mServerAttributeHandler.RenameAttribute(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, attributeId, newName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// objectIds and attributeValues are two parallel arrays forwarded without comparing their
        /// lengths here. Pairing each id with its value, and handling empty or mismatched arrays,
        /// is up to the server handler. The author is passed because this call writes values.
        /// </summary>
        void IAttributeHandler.AddAttributesToObjects(
            RepId repId,
            long attributeId,
            long[] objectIds,
            string[] attributeValues)
        {
            mServerAttributeHandler.AddAttributesToObjects(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, attributeId, objectIds, attributeValues,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The parameter order is objectId before attributeId, and both are long. Swapping them at
        /// a call site compiles without error but targets a different pair.
        /// </summary>
        void IAttributeHandler.DeleteAttributeFromObject(
            RepId repId,
            long objectId,
            long attributeId)
        {
            mServerAttributeHandler.DeleteAttributeFromObject(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, objectId, attributeId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Looks an attribute up by numeric id and returns whatever AttributeInfo the server
        /// handler yields, including null if it returns that.
        /// </summary>
        AttributeInfo IAttributeHandler.GetAttributeInfo(
            RepId repId,
            long attributeId)
        {
            return mServerAttributeHandler.GetAttributeInfo(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, attributeId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The same lookup as GetAttributeInfo, but keyed by name; attributeName is passed through
        /// untouched.
        /// </summary>
        AttributeInfo IAttributeHandler.GetAttributeInfoByName(
            RepId repId,
            string attributeName)
        {
            return mServerAttributeHandler.GetAttributeInfoByName(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, attributeName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// This non-generic overload takes and returns untyped IList. The element types of objIds
        /// and of the result are not checked at compile time in this method.
        /// </summary>
        IList IAttributeHandler.GetAttributeRealizationForObjects(
            RepId repId,
            IList objIds)
        {
            return mServerAttributeHandler.GetAttributeRealizationForObjects(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, objIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// This generic overload takes an attribute name as well as typed long ids, and returns
        /// typed AttributeRealizationInfo items. Its declaration is split across lines but is still
        /// an explicit implementation of the interface method.
        /// </summary>
        IList<AttributeRealizationInfo> IAttributeHandler
            .GetAttributeRealizationForObjects(
            RepId repId,
            string attribute,
            IList<long> objIds)
        {
            return mServerAttributeHandler.GetAttributeRealizationForObjects(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, attribute, objIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Returns an untyped IList with whatever values the server handler produces for the named
        /// attribute.
        /// </summary>
        IList IAttributeHandler.GetValuesForAttribute(
            RepId repId,
            string attributeName)
        {
            return mServerAttributeHandler.GetValuesForAttribute(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, attributeName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Assigned once in the constructor and shared by every forwarded call; nothing reassigns
        /// it.
        /// </summary>
        readonly IServerAttributeHandler mServerAttributeHandler;
    }

    /// <summary>
    /// Forwards branch operations to an IServerBranchHandler in the same way. Only the two
    /// CreateBranch overloads pass the author; every other branch method passes transaction, user
    /// and machine name after its own arguments.
    /// </summary>
    class BranchHandlerServerAdapter : IBranchHandler
    {
        internal BranchHandlerServerAdapter(
            IServerBranchHandler serverBranchHandler)
        {
            mServerBranchHandler = serverBranchHandler;
        }

        /// <summary>
        /// Takes a whole BranchInfo and no separate RepId; info is the only caller data forwarded.
        /// </summary>
        bool IBranchHandler.CheckBranchExists(
            BranchInfo info)
        {
            return mServerBranchHandler.CheckBranchExists(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                info,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Creation passes the context author between info and the transaction, as attribute
        /// creation does.
        /// </summary>
        BranchInfo IBranchHandler.CreateBranch(
            BranchInfo info)
        {
            return mServerBranchHandler.CreateBranch(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                info,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// This overload forwards the caller's utcTimeTicks between info and the author. Otherwise
        /// it matches the single-argument CreateBranch.
        /// </summary>
        BranchInfo IBranchHandler.CreateBranch(
            BranchInfo info,
            ulong utcTimeTicks)
        {
            return mServerBranchHandler.CreateBranch(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                info, utcTimeTicks,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// options is forwarded as given; the adapter does not interpret DeleteBranchOptions.
        /// </summary>
        void IBranchHandler.DeleteBranch(
            RepId repId,
            long branchId,
            DeleteBranchOptions options)
        {
            mServerBranchHandler.DeleteBranch(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, branchId, options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Looks a branch up by Guid; the overload below takes the numeric id instead, and both
        /// route to same-named server overloads.
        /// </summary>
        BranchInfo IBranchHandler.GetBranchInfo(RepId repId, Guid brGuid)
        {
            return mServerBranchHandler.GetBranchInfo(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, brGuid,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Looks a branch up by numeric id. It differs from the Guid overload only in the key type.
        /// </summary>
        BranchInfo IBranchHandler.GetBranchInfo(RepId repId, long branchId)
        {
            return mServerBranchHandler.GetBranchInfo(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, branchId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        BranchInfo IBranchHandler.GetBranchInfoByName(
            RepId repId,
            string brName)
        {
            return mServerBranchHandler.GetBranchInfoByName(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, brName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Forwards a list of branch ids and returns the server's List&lt;BranchInfo&gt; unchanged.
        /// This adapter does not dedupe the ids or check for an empty list.
        /// </summary>
        List<BranchInfo> IBranchHandler.GetBranchInfos(
            RepId repId,
            List<long> branchIds)
        {
            return mServerBranchHandler.GetBranchInfos(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, branchIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Returns the server handler's array for the repository as is. There is no paging or
        /// filtering here.
        /// </summary>
        BranchInfo[] IBranchHandler.GetBranchList(
            RepId repId)
        {
            return mServerBranchHandler.GetBranchList(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Needs only repId plus the context values; no branch id or name is supplied by the
        /// caller.
        /// </summary>
        BranchInfo IBranchHandler.GetMainBranch(
            RepId repId)
        {
            return mServerBranchHandler.GetMainBranch(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Returns the server handler's verdict directly, with no caching, so two calls can differ
        /// if the branch changes in between.
        /// </summary>
        bool IBranchHandler.IsBranchEmpty(
            RepId repId,
            long branchId)
        {
            return mServerBranchHandler.IsBranchEmpty(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, branchId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// As with attribute renames, newName is passed along untouched.
        /// </summary>
        void IBranchHandler.RenameBranch(
            RepId repId,
            long branchId,
            string newName)
        {
            mServerBranchHandler.RenameBranch(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, branchId, newName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Passes branchId and then changesetId, both long. The order must be kept at call sites,
        /// because swapping them still compiles.
        /// </summary>
        void IBranchHandler.UpdateBranchHead(
            RepId repId,
            long branchId,
            long changesetId)
        {
            mServerBranchHandler.UpdateBranchHead(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, branchId, changesetId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// HideBranches and UnhideBranches take the same arguments and differ only in which server
        /// method they call. The branchIds list is forwarded without changes.
        /// </summary>
        void IBranchHandler.HideBranches(
            RepId repId,
            List<long> branchIds)
        {
            mServerBranchHandler.HideBranches(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, branchIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The counterpart of HideBranches, with an identical argument layout.
        /// </summary>
        void IBranchHandler.UnhideBranches(
            RepId repId,
            List<long> branchIds)
        {
            mServerBranchHandler.UnhideBranches(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                repId, branchIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Set once in the constructor and used by every branch call.
        /// </summary>
        readonly IServerBranchHandler mServerBranchHandler;
    }

    /// <summary>
    /// Forwards server-level info and administration calls to an IServerInfoHandler. Unlike the
    /// other two adapters, these calls pass neither transaction nor author: only the organization
    /// id, the caller's arguments, the user and the machine name.
    /// </summary>
    class InfoHandlerServerAdapter : IInfoHandler
    {
        internal InfoHandlerServerAdapter(
            IServerInfoHandler serverInfoHandler)
        {
            mServerInfoHandler = serverInfoHandler;
        }

        /// <summary>
        /// Returns the instance id as a plain object, so callers must know which runtime type the
        /// server handler produces.
        /// </summary>
        object IInfoHandler.GetServerInstanceId()
        {
            return mServerInfoHandler.GetServerInstanceId(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        long IInfoHandler.GetUtcTimestamp()
        {
            return mServerInfoHandler.GetUtcTimestamp(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// packetSizeInMBytes is forwarded without a range check, so zero or negative sizes reach
        /// the server handler unchanged.
        /// </summary>
        DataPacket IInfoHandler.NetworkBenchmarkDownload(int packetSizeInMBytes)
        {
            return mServerInfoHandler.NetworkBenchmarkDownload(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                packetSizeInMBytes,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The DataPacket is passed along as received; nothing here measures or inspects it.
        /// </summary>
        void IInfoHandler.NetworkBenchmarkUpload(DataPacket dataPacket)
        {
            mServerInfoHandler.NetworkBenchmarkUpload(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                dataPacket,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        LicenseData IInfoHandler.GetLicenseData()
        {
            return mServerInfoHandler.GetLicenseData(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The licenseData bytes are forwarded as is, with no parsing here.
        /// </summary>
        void IInfoHandler.UpdateLicense(byte[] licenseData)
        {
            mServerInfoHandler.UpdateLicense(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                licenseData,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// The server name, the EnumCompressionType value and the password are forwarded together
        /// in that order, with no changes made here.
        /// </summary>
        void IInfoHandler.SetServerEncryption(
            string server,
            EnumCompressionType encryption,
            string password)
        {
            mServerInfoHandler.SetServerEncryption(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                server, encryption, password,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// addToStore is passed straight to the server handler alongside the certificate.
        /// </summary>
        void IInfoHandler.InstallServerCertificate(
            PlasticCertInfo cert,
            bool addToStore)
        {
            mServerInfoHandler.InstallServerCertificate(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                cert, addToStore,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Returns whatever string the server handler produces. The command text is forwarded
        /// without being parsed or inspected here.
        /// </summary>
        string IInfoHandler.ExecuteAdminCommand(string command)
        {
            return mServerInfoHandler.ExecuteAdminCommand(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                command,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        WebadminAddress IInfoHandler.GetWebadminPortAndProtocol()
        {
            return mServerInfoHandler.GetWebadminPortAndProtocol(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        string IInfoHandler.GetCustomClientMessage()
        {
            return mServerInfoHandler.GetCustomClientMessage(
                Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
        }

        /// <summary>
        /// Set once in the constructor and used by every info call.
        /// </summary>
        readonly IServerInfoHandler mServerInfoHandler;
    }
}
