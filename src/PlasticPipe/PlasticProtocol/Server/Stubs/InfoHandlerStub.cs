/*
 * Answers server-wide calls. ProcessMessage picks a private method by the PlasticMethods value,
 * and that method reads its request and calls Notify. It then calls IServerInfoHandler with an
 * organization id, any request fields, and the user and machine name of CmCallContext.Current.
 * GetOrgId produces the organization id on each call by mapping the current call's organization
 * name through IGetOrganizationId. Calls that return nothing answer with an empty VoidMessage, and
 * the others wrap the handler's value in a response message.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Decodes server-wide requests (instance id, time, license, encryption, certificates,
    /// admin commands) and calls IServerInfoHandler with the caller from CmCallContext.Current.
    /// </summary>
    internal class InfoHandlerStub : IStub
    {
        /// <summary>
        /// Both collaborators are kept in readonly fields; the organization lookup runs again on
        /// every call, and the stub caches no result.
        /// </summary>
        internal InfoHandlerStub(IServerInfoHandler handler,
            IGetOrganizationId getOrganizationId)
        {
            mInfoHandler = handler;
            mGetOrganizationId = getOrganizationId;
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.GetServerInstanceId;
            // The range ends at GetCustomClientMessage, and Handles claims exactly what
            // MethodRange.Contains reports for it.
            mMethodRange.End = PlasticMethods.GetCustomClientMessage;
        }

        public bool Handles(PlasticMethods method)
        {
            // Same range check as the other stubs; ProcessMessage does not repeat it.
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
            // The case names match the handler methods with one exception: GetLiceseData calls the
            // handler's GetLicenseData.
            switch (method)
            {
                case PlasticMethods.GetServerInstanceId:
                    return GetServerInstanceId(reader, finished);

                case PlasticMethods.GetUtcTimestamp:
                    return GetUtcTimestamp(reader, finished);

                case PlasticMethods.GetLiceseData:
                    return GetLiceseData(reader, finished);

                case PlasticMethods.UpdateLicense:
                    return UpdateLicense(reader, finished);

                case PlasticMethods.SetServerEncryption:
                    return SetServerEncryption(reader, finished);

                case PlasticMethods.InstallServerCertificate:
                    return InstallServerCertificate(reader, finished);

                case PlasticMethods.ExecuteAdminCommand:
                    return ExecuteAdminCommand(reader, finished);

                case PlasticMethods.GetWebadminPortAndProtocol:
                    return GetWebadminPortAndProtocol(reader, finished);

                case PlasticMethods.GetCustomClientMessage:
                    return GetCustomClientMessage(reader, finished);

                default:
                    // Reached for any value without a case, because ProcessMessage does not check
                    // Handles itself.
                    return null;
            }
        }

        INetworkMessage GetServerInstanceId(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // The call has no arguments, but a VoidMessage is still read before Notify, so the
            // read-then-notify order is the same as for calls with a body.
            VoidMessage requestMsg = new VoidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ServerInstanceIdResponseMessage rspMessage = new ServerInstanceIdResponseMessage();
            // C# evaluates arguments left to right, so GetOrgId reads the call context before
            // GetUser and GetMachineName do.
            rspMessage.InstanceId = mInfoHandler.GetServerInstanceId(
                GetOrgId(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetUtcTimestamp(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage requestMsg = new VoidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            Int64ResponseMessage rspMessage = new Int64ResponseMessage();
            // The handler's Int64 is sent as is; the stub does no conversion of the timestamp.
            rspMessage.Response = mInfoHandler.GetUtcTimestamp(
                GetOrgId(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetLiceseData(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage requestMsg = new VoidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            LicenseDataResponseMessage rspMessage = new LicenseDataResponseMessage();
            // The license data from the handler goes back in a LicenseDataResponseMessage.
            rspMessage.LicenseData = mInfoHandler.GetLicenseData(
                GetOrgId(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage UpdateLicense(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UpdateLicenseMessage requestMsg = new UpdateLicenseMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // Unlike the read calls, this one passes the new LicenseData between the organization
            // id and the caller.
            mInfoHandler.UpdateLicense(
                GetOrgId(),
                requestMsg.LicenseData,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage SetServerEncryption(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SetServerEncryptionMessage requestMsg = new SetServerEncryptionMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // Reads the same SetServerEncryptionMessage as ForwardHandlerStub, but adds the
            // organization before its three fields and the user and machine after them.
            mInfoHandler.SetServerEncryption(
                GetOrgId(),
                requestMsg.Server,
                requestMsg.Encryption,
                requestMsg.Password,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage InstallServerCertificate(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            InstallServerCertificateMessage requestMsg = new InstallServerCertificateMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // Same request as the forwarded certificate install, with the organization and caller
            // added around CertificateInfo and AddToStore.
            mInfoHandler.InstallServerCertificate(
                GetOrgId(),
                requestMsg.CertificateInfo,
                requestMsg.AddToStore,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage ExecuteAdminCommand(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // The admin command travels as one string, and its output comes back as one string in
            // a second StringMessage.
            StringMessage requestMsg = new StringMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            StringMessage rspMessage = new StringMessage();
            rspMessage.Str = mInfoHandler.ExecuteAdminCommand(
                GetOrgId(),
                requestMsg.Str,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetWebadminPortAndProtocol(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage requestMsg = new VoidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            WebadminAddressMessage rspMessage = new WebadminAddressMessage();
            // The handler's result goes into WebadminAddress; the stub neither builds it nor
            // checks it.
            rspMessage.WebadminAddress = mInfoHandler.GetWebadminPortAndProtocol(
                GetOrgId(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetCustomClientMessage(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage requestMsg = new VoidMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            StringMessage rspMessage = new StringMessage();
            // The handler's string is returned in a StringMessage, the same response type
            // ExecuteAdminCommand uses.
            rspMessage.Str = mInfoHandler.GetCustomClientMessage(
                GetOrgId(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        uint GetOrgId()
        {
            // Reads the organization name from the current call context and maps it to a numeric
            // id through the injected lookup.
            return mGetOrganizationId.Get(CmCallContext.Current.GetOrganization());
        }

        /// <summary>
        /// Fixed at construction and read only by Handles.
        /// </summary>
        readonly MethodRange mMethodRange;
        readonly IServerInfoHandler mInfoHandler;
        readonly IGetOrganizationId mGetOrganizationId;
    }
}
