/*
 * Deserialization target for the organization response read by GetOrganizationInfo, with identity,
 * display, status and encryption properties and a nested region giving name, URLs and version.
 */
namespace Codice.CM.Common.WebApi.Responses
{
    public class UnityOrganizationResponse
    {
        public string GenesisOrganizationId { get; set; }

        public string DisplayName { get; set; }

        public string Slug { get; set; }

        public string Status { get; set; }

        public string Type { get; set; }

        public bool IsEncrypted { get; set; }

        /// <summary>
        /// GetOrganizationInfo treats a null Region as organization not found.
        /// </summary>
        public RegionInfo Region { get; set; }

        public class RegionInfo
        {
            public string Name { get; set; }

            public string PlasticUrl { get; set; }

            public string HttpUrl { get; set; }

            public int Version { get; set; }
        }
    }
}
