/*
 * Forwards server information, licensing, benchmarking, certificate and admin requests to a remote
 * server, one message exchange per call. Each method wraps its arguments in a request message,
 * using a VoidMessage when there are none. It sends that message with a PlasticMethods identifier
 * through the IInvokeMethod and returns a field of the response message. Several operations reuse
 * generic message types such as Int32Message, StringMessage and DataPacketMessage instead of
 * dedicated ones. No state is kept besides the server and invoker passed to the constructor.
 */
using System;
using Codice.CM.Common.Serialization;
using PlasticPipe.Certificates;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client side of IInfoHandler: each call is one request and response with the server.
    /// </summary>
    public class InfoHandlerProxy : IInfoHandler, IPlasticProtocolProxy
    {
        public InfoHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// The instance id comes back typed as object, so callers must know its concrete type;
        /// nothing here converts it.
        /// </summary>
        object IInfoHandler.GetServerInstanceId()
        {
            VoidMessage request = new VoidMessage();

            ServerInstanceIdResponseMessage response = new ServerInstanceIdResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetServerInstanceId, request, response);

            return response.InstanceId;
        }

        /// <summary>
        /// The timestamp is the raw long read from the response; no conversion to a DateTime
        /// happens on this side.
        /// </summary>
        long IInfoHandler.GetUtcTimestamp()
        {
            VoidMessage request = new VoidMessage();

            Int64ResponseMessage response = new Int64ResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetUtcTimestamp, request, response);

            return response.Response;
        }

        /// <summary>
        /// The size travels as a plain Int32Message and isn't range-checked here, so a value of
        /// zero or a negative count reaches the server as it is.
        /// </summary>
        DataPacket IInfoHandler.NetworkBenchmarkDownload(int packetSizeInMBytes)
        {
            Int32Message request = new Int32Message();
            request.Int32 = packetSizeInMBytes;

            DataPacketMessage response = new DataPacketMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.NetworkBenchmarkDownload, request, response);

            return response.DataPacket;
        }

        /// <summary>
        /// Upload uses DataPacketMessage as the request, the same type that download uses as its
        /// response, and ignores the VoidMessage reply.
        /// </summary>
        void IInfoHandler.NetworkBenchmarkUpload(DataPacket dataPacket)
        {
            DataPacketMessage request = new DataPacketMessage();
            request.DataPacket = dataPacket;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.NetworkBenchmarckUpload, request, response);
        }

        LicenseData IInfoHandler.GetLicenseData()
        {
            VoidMessage request = new VoidMessage();

            LicenseDataResponseMessage response = new LicenseDataResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetLiceseData, request, response);

            return response.LicenseData;
        }

        void IInfoHandler.UpdateLicense(byte[] licenseData)
        {
            UpdateLicenseMessage request = new UpdateLicenseMessage();
            request.LicenseData = licenseData;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.UpdateLicense, request, response);
        }

        /// <summary>
        /// The server string is sent inside the request and is separate from mServer, the endpoint
        /// that receives the message.
        /// </summary>
        void IInfoHandler.SetServerEncryption(string server, EnumCompressionType encryption, string password)
        {
            SetServerEncryptionMessage request = new SetServerEncryptionMessage();
            request.Server = server;
            request.Encryption = encryption;
            request.Password = password;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.SetServerEncryption, request, response);
        }

        void IInfoHandler.InstallServerCertificate(PlasticCertInfo cert, bool addToStore)
        {
            InstallServerCertificateMessage request = new InstallServerCertificateMessage();
            request.CertificateInfo = cert;
            request.AddToStore = addToStore;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.InstallServerCertificate, request, response);
        }

        /// <summary>
        /// The command goes out in the request's Str and the reply is read from the response's Str,
        /// so one message type serves both directions.
        /// </summary>
        string IInfoHandler.ExecuteAdminCommand(string command)
        {
            StringMessage request = new StringMessage();
            request.Str = command;

            StringMessage response = new StringMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.ExecuteAdminCommand, request, response);

            return response.Str;
        }

        WebadminAddress IInfoHandler.GetWebadminPortAndProtocol()
        {
            VoidMessage request = new VoidMessage();

            WebadminAddressMessage response = new WebadminAddressMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetWebadminPortAndProtocol, request, response);

            return response.WebadminAddress;
        }

        string IInfoHandler.GetCustomClientMessage()
        {
            VoidMessage request = new VoidMessage();

            StringMessage response = new StringMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetCustomClientMessage, request, response);

            return response.Str;
        }

        /// <summary>
        /// Returns the same invoker given to the constructor, so code holding the proxy as
        /// IPlasticProtocolProxy can reuse it.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        readonly PlasticServer mServer;
        readonly IInvokeMethod mInvokeMethod;
    }
}
