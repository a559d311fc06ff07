/*
 * Builds and groups the parts used to move organizations between nodes: the outgoing and incoming
 * stores and the service that processes each side. Build creates one storage path, one JSON
 * serializer and one HTTP client, and passes each of them to every part that needs it. The
 * constructor is private, so Build is the only way to get an instance. Build does not start either
 * service, so callers must start them.
 */
using System.Net.Http;

using Newtonsoft.Json;

namespace Codice.CM.Server.Cloud.OrganizationMoving
{
    public sealed class OrganizationMoving
    {
        public OutgoingOrganization OutgoingOrganization { get; init; }

        public IncomingOrganization IncomingOrganization { get; init; }

        public OutgoingOrganizationService OutgoingOrganizationService { get; init; }

        public IncomingOrganizationService IncomingOrganizationService { get; init; }

        OrganizationMoving(
            OutgoingOrganization outgoingOrganization,
            IncomingOrganization incomingOrganization,
            OutgoingOrganizationService outgoingOrganizationService,
            IncomingOrganizationService incomingOrganizationService)
        {
            OutgoingOrganization = outgoingOrganization;
            IncomingOrganization = incomingOrganization;
            OutgoingOrganizationService = outgoingOrganizationService;
            IncomingOrganizationService = incomingOrganizationService;
        }

        public static OrganizationMoving Build(
            ServerConf serverConf,
            Organizations organizations,
            IActiveAlertTopic organizationMovingAlertTopic)
        {
            OrganizationMovingStoragePath storagePath = new();

            // A single serializer is shared by both stores. Indented output keeps the JSON files
            // readable, and NullValueHandling.Ignore leaves null properties out when writing, so a
            // history entry with no message is written without a "message" key.
            JsonSerializer serializer = JsonSerializer.Create();
            serializer.Formatting = Formatting.Indented;
            serializer.NullValueHandling = NullValueHandling.Ignore;

            OutgoingOrganization outgoingOrganization =
                OutgoingOrganization.Build(
                serverConf, storagePath, serializer, organizations);
            IncomingOrganization incomingOrganization =
                IncomingOrganization.BuildDefault(
                    serverConf, storagePath, serializer, organizations);

            // One wrapped HttpClient is shared by all three processors, so they reuse its
            // connections instead of each creating its own client.
            var httpClient = new NetworkResilientHttpClient(new HttpClient());

            ProcessOutgoingOrganizationMetadata outgoingMetadataProcessor =
                ProcessOutgoingOrganizationMetadata.Build(
                    serverConf,
                    outgoingOrganization,
                    organizations,
                    httpClient,
                    organizationMovingAlertTopic);
            // The outgoing service only gets a metadata processor, while the incoming service
            // below gets both a metadata and a data processor, one for each of its worker pools.
            OutgoingOrganizationService outgoingOrganizationService =
                new OutgoingOrganizationService(
                    outgoingOrganization,
                    outgoingMetadataProcessor);

            ProcessIncomingOrganizationMetadata incomingMetadataProcessor =
                ProcessIncomingOrganizationMetadata.Build(
                    serverConf,
                    incomingOrganization,
                    httpClient,
                    organizationMovingAlertTopic);

            // Unlike the incoming metadata processor, this processor also receives the
            // organizations object.
            ProcessIncomingOrganizationData incomingDataProcessor =
                ProcessIncomingOrganizationData.Build(
                    serverConf,
                    incomingOrganization,
                    organizations,
                    httpClient,
                    organizationMovingAlertTopic);

            IncomingOrganizationService incomingOrganizationService =
                new IncomingOrganizationService(
                    incomingOrganization,
                    incomingMetadataProcessor,
                    incomingDataProcessor);

            return new OrganizationMoving(
                outgoingOrganization,
                incomingOrganization,
                outgoingOrganizationService,
                incomingOrganizationService);
        }
    }
}
