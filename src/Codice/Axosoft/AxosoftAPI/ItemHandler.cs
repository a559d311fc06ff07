/*
 * Reads and updates one kind of tracker item through a service URL fixed at construction. GetById
 * fetches an item by appending its id to that URL. UpdateItem posts the whole item wrapped under
 * "item". MarkAsOpen chains the two and changes status, and optionally the assignee, in between.
 * Each call sends the token in the query string.
 */
using System.Collections.Specialized;
using Newtonsoft.Json;

using Codice.Client.IssueTracker.Axosoft;

namespace Codice.Axosoft.AxosoftAPI
{
    internal class ItemHandler
    {
        internal ItemHandler(string url, string objectType)
        {
            mUrl = url;
            mObjectType = objectType;
        }

        internal string Url
        {
            get
            {
                return mUrl;
            }
        }

        internal string ObjectType
        {
            get
            {
                return mObjectType;
            }
        }

        /// <summary>
        /// Id 42 requests Url + "/42"; null is returned when the request fails.
        /// </summary>
        internal Item GetById(string securityToken, int id)
        {
            string url = mUrl + string.Format("/{0}", id);

            NameValueCollection queryString = new NameValueCollection()
            {
                { "access_token", securityToken }
            };

            AxosoftAPIResponse response = APIRequest.MakeGetRequest(url, queryString);

            if (!response.Success)
                return null;

            GetItemModel itemResponse =
                JsonConvert.DeserializeObject<GetItemModel>(response.ResponseData);

            return itemResponse.Data;
        }

        /// <summary>
        /// The reply is not read, so callers get no sign of whether the update took effect.
        /// </summary>
        internal void UpdateItem(string securityToken, Item item)
        {
            string url = mUrl + string.Format("/{0}", item.Id);

            NameValueCollection queryString = new NameValueCollection()
            {
                { "access_token", securityToken }
            };

            UpdateItemModel updateItemModel = new UpdateItemModel();
            updateItemModel.item = item;
            APIRequest.MakePostRequest(
                url,
                queryString,
                JsonConvert.SerializeObject(updateItemModel));
        }

        /// <summary>
        /// True means only that the item was fetched, not that the update succeeded. Status becomes
        /// id 1, "Open", whatever it was before.
        /// </summary>
        internal bool MarkAsOpen(
            string securityToken,
            int objectNumber,
            UserHandler userHandler,
            string assignee)
        {
            Item item = GetById(securityToken, objectNumber);
            if (item == null)
                return false;

            item.Status.Id = AxosoftConstants.OPEN_STATUS_ID;
            item.Status.Name = AxosoftConstants.OPEN_STATUS_NAME;
            if (!string.IsNullOrEmpty(assignee))
            {
                // GetByEmail takes the user whose email matches the assignee; with no match the
                // item keeps its assignee.
                User user = userHandler.GetByEmail(securityToken, assignee);
                if (user != null)
                    item.AssignedTo = user;
            }

            UpdateItem(securityToken, item);

            return true;
        }

        /// <summary>
        /// Base URL for this kind, and the name used in log messages.
        /// </summary>
        string mUrl;
        string mObjectType;
    }
}
