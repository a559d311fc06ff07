/*
 * Supplies the generated tracker client with its binding and default address for its single
 * endpoint configuration. Each lookup checks the given configuration, and a value other than
 * TrackerWebService throws.
 */
namespace PolarionPlug.TrackerApi
{
    /// <summary>
    /// The binding and endpoint the generated client's constructors name, as the project web
    /// service client has them. Callers give the server's address; the default is a local one.
    /// </summary>
    internal partial class TrackerWebServiceClient
    {
        private static System.ServiceModel.Channels.Binding GetBindingForEndpoint(EndpointConfiguration endpointConfiguration)
        {
            if (endpointConfiguration == EndpointConfiguration.TrackerWebService)
            {
                System.ServiceModel.BasicHttpBinding result = new System.ServiceModel.BasicHttpBinding();
                // Unlimited buffer, message size and reader quotas keep WCF from rejecting large
                // SOAP replies, which it would otherwise refuse above its default limit of 65536
                // bytes.
                result.MaxBufferSize = int.MaxValue;
                result.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
                result.MaxReceivedMessageSize = int.MaxValue;
                // Cookies the server sets are sent back on later calls made through the same
                // client.
                result.AllowCookies = true;
                return result;
            }
            // The enum has only one member, so this is reached only through a cast from some other
            // number.
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name '{0}'.", endpointConfiguration));
        }

        private static System.ServiceModel.EndpointAddress GetEndpointAddress(EndpointConfiguration endpointConfiguration)
        {
            if (endpointConfiguration == EndpointConfiguration.TrackerWebService)
                return new System.ServiceModel.EndpointAddress("http://localhost/polarion/ws/services/TrackerWebService");

            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name '{0}'.", endpointConfiguration));
        }

        private static System.ServiceModel.Channels.Binding GetDefaultBinding()
        {
            return GetBindingForEndpoint(EndpointConfiguration.TrackerWebService);
        }

        private static System.ServiceModel.EndpointAddress GetDefaultEndpointAddress()
        {
            return GetEndpointAddress(EndpointConfiguration.TrackerWebService);
        }

        public enum EndpointConfiguration
        {
            TrackerWebService,
        }
    }
}
