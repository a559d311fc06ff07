/*
 * Looks up users under a users base URL, either one by id or by scanning the full user list for an
 * email. Both send the token as the access_token query parameter. Both give null when the request
 * fails or nothing matches.
 */
using System;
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
            // The id is appended as a path segment, so a base of ".../users" with id 12 becomes
            // ".../users/12".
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

            // This is the user wrapped in the response's Data property.
            return getUserResponse.Data;
        }

        /// <summary>
        /// The list of all users is fetched and the one whose email matches is returned; if none
        /// matches, null is returned.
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

            foreach (User user in searchUserResponse.Users)
            {
                if (user != null && string.Equals(
                        user.Email, email, StringComparison.OrdinalIgnoreCase))
                    return user;
            }

            return null;
        }

        string mUrl;
    }
}
