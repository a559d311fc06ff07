using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    public class InfoHandlerProxy :
        IInfoHandler,
        IPlasticProtocolProxy
    {
        /// <summary>
        /// Forwards server information, license and benchmark requests; calls with no arguments
        /// still send a VoidMessage as input.
        /// </summary>
        public InfoHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        #region IInfoHandler

        LicenseData IInfoHandler.GetLicenseData()
        {
            VoidMessage input = new VoidMessage();

            LicenseDataResponseMessage result = new LicenseDataResponseMessage();

            // GetLiceseData is the method id's name as defined and must be used as written.
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetLiceseData, input, result);

            return result.LicenseData;
        }

        /// <summary>
        /// Typed object because ServerInstanceIdResponseMessage supplies the id; callers should
        /// treat it as opaque.
        /// </summary>
        object IInfoHandler.GetServerInstanceId()
        {
            VoidMessage input = new VoidMessage();
            ServerInstanceIdResponseMessage result = new ServerInstanceIdResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetServerInstanceId, input, result);

            return result.InstanceId;
        }

        /// <summary>
        /// Server clock as a long taken straight from the response, with no conversion on this
        /// side.
        /// </summary>
        long IInfoHandler.GetUtcTimestamp()
        {
            VoidMessage input = new VoidMessage();
            Int64ResponseMessage result = new Int64ResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetUtcTimestamp, input, result);

            return result.Response;
        }

        /// <summary>
        /// Size is requested in megabytes, so 5 asks the server for a packet of about 5 MB; the
        /// value is sent without a range check.
        /// </summary>
        DataPacket IInfoHandler.NetworkBenchmarkDownload(int packetSizeInMBytes)
        {
            Int32Message input = new Int32Message();
            input.Int32 = packetSizeInMBytes;

            DataPacketMessage result = new DataPacketMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.NetworkBenchmarkDownload, input, result);

            return result.DataPacket;
        }

        void IInfoHandler.NetworkBenchmarkUpload(DataPacket dataPacket)
        {
            DataPacketMessage input = new DataPacketMessage();
            input.DataPacket = dataPacket;

            VoidMessage result = new VoidMessage();

            // NetworkBenchmarckUpload is the method id's name as defined; correcting the spelling
            // here alone would not compile.
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.NetworkBenchmarckUpload, input, result);
        }

        /// <summary>
        /// The raw license bytes are passed through unchanged to the server.
        /// </summary>
        void IInfoHandler.UpdateLicense(byte[] licenseData)
        {
            UpdateLicenseMessage input = new UpdateLicenseMessage();
            input.LicenseData = licenseData;

            VoidMessage result = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.UpdateLicense, input, result);
        }

        #endregion

        #region IPlasticProtocolProxy Members

        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        #endregion

        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;
    }
}
