using System.Collections.Specialized;
using Newtonsoft.Json;

namespace Codice.Axosoft.AxosoftAPI
{
    internal class UserHandler
    {
        internal UserHandler(string url)
        {
            mUrl = url;
        }

        internal User GetByUserId(string securityToken, int id)
        {
            string url = mUrl + string.Format("/{0}", id);

            NameValueCollection queryString = new NameValueCollection()
            {
                { "access_token", securityToken }
            };

            AxosoftAPIResponse response = APIRequest.MakeGetRequest(url, queryString);

            if (!response.Success)
                return null;

            GetUserModel getUserResponse =
                JsonConvert.DeserializeObject<GetUserModel>(response.ResponseData);

            return getUserResponse.Data;
        }

        /// <summary>
        /// The list of all users is fetched and the first is returned whatever the email; an empty
        /// list gives null.
        /// </summary>
        internal User GetByEmail(string securityToken, string email)
        {
            NameValueCollection queryString = new NameValueCollection()
            {
                { "access_token", securityToken }
            };

            AxosoftAPIResponse response = APIRequest.MakeGetRequest(mUrl, queryString);

            if (!response.Success)
                return null;

            SearchUserModel searchUserResponse =
                JsonConvert.DeserializeObject<SearchUserModel>(response.ResponseData);

            if (searchUserResponse.Users == null ||
                searchUserResponse.Users.Length == 0)
                return null;

            return searchUserResponse.Users[0];
        }

        string mUrl;
    }
}
