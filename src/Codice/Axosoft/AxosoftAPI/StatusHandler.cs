/*
 * Resolves a status id to its name by fetching the status endpoint with the id appended.
 */
using System.Collections.Specialized;
using Newtonsoft.Json;

namespace Codice.Axosoft.AxosoftAPI
{
    internal class StatusHandler
    {
        public StatusHandler(string url)
        {
            mUrl = url;
        }

        /// <summary>
        /// Gives one of three results: null if the request fails, empty text if the reply has no
        /// data, otherwise the name. For example, id 1 requests Url + "/1".
        /// </summary>
        internal string GetStatusName(string securityToken, int id)
        {
            string url = mUrl + string.Format("/{0}", id);

            NameValueCollection queryString = new NameValueCollection()
            {
                { "access_token", securityToken }
            };

            AxosoftAPIResponse response = APIRequest.MakeGetRequest(url, queryString);

            if (!response.Success)
                return null;

            ResolveStatusModel getStatusResponse =
                JsonConvert.DeserializeObject<ResolveStatusModel>(response.ResponseData);

            return getStatusResponse == null || getStatusResponse.Data == null ?
                string.Empty : getStatusResponse.Data.Name;
        }

        string mUrl;
    }
}
