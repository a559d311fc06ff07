// Plain stand-in for the cloud's central service (not rebuilt) in the one call that organization
// moving makes to it: PATCH /api/cloud/organizations/{name}/region with {"newRegion": ...}, which
// a source server sends once an organization has moved. It checks the cloud key, keeps the
// region per organization and answers an empty error response.
using System.Collections.Generic;
using System.Net;
using System.Text.Json;

using IssueTrackerServers;

namespace CloudRegionService
{
    public class CloudRegionStandIn : StandInHttpServer
    {
        public CloudRegionStandIn(string cloudKey)
        {
            mCloudKey = cloudKey;
        }

        public string RegionOf(string organization)
        {
            lock (mRegions)
                return mRegions.TryGetValue(organization, out string region) ? region : null;
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            if (request.HttpMethod != "PATCH" || path.Length != 5 || path[0] != "api" || path[1] != "cloud"
                || path[2] != "organizations" || path[4] != "region")
            {
                Reply(response, 404, "application/json", "{\"error\":{\"errorCode\":\"NotFound\",\"message\":\"Not found\"}}");
                return;
            }

            if (request.Headers["PlasticSCM-Cloud-Key"] != mCloudKey)
            {
                Reply(response, 401, "application/json", "{\"error\":{\"errorCode\":\"Unauthorized\",\"message\":\"Invalid token\"}}");
                return;
            }

            using (JsonDocument body = JsonDocument.Parse(ReadBody(request)))
            {
                lock (mRegions)
                    mRegions[WebUtility.UrlDecode(path[3])] = body.RootElement.GetProperty("newRegion").GetString();
            }

            Reply(response, 200, "application/json", "{}");
        }

        readonly string mCloudKey;
        readonly Dictionary<string, string> mRegions = new Dictionary<string, string>();
    }
}
