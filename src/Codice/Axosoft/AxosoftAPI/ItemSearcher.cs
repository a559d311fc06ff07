/*
 * Fetches one page of items from an item-type URL and keeps only those in a pending status whose
 * assignee matches the caller's filter. A failed request is logged and gives an empty list.
 * Matching an assigned item resolves its user id through UserHandler, which costs one extra
 * request per item. The token and pending status names are given once at construction and reused
 * for every search.
 */
using System.Collections.Generic;
using System.Collections.Specialized;

using log4net;
using Newtonsoft.Json;

namespace Codice.Axosoft.AxosoftAPI
{
    /// <summary>
    /// Filters results on the client side; only the first page of results is examined.
    /// </summary>
    internal class ItemSearcher
    {
        internal ItemSearcher(
            string securityToken,
            UserHandler userHandler,
            List<string> pendingStatuses)
        {
            mSecurityToken = securityToken;
            mUserHandler = userHandler;
            mPendingStatuses = pendingStatuses;
        }

        internal List<Item> SearchPending(string url, string assignee)
        {
            List<Item> items = new List<Item>();

            NameValueCollection queryString = new NameValueCollection()
            {
                { "access_token", mSecurityToken },
                { "page_size",SEARCH_RESULTS },
                { "sort_fields", "status" },
                { "columnds", SEARCH_COLUMNS }
            };

            AxosoftAPIResponse response = APIRequest.MakeGetRequest(url, queryString);

            if (!response.Success)
            {
                mLog.ErrorFormat("Error retrieving pending items: {0}", response.ErrorMsg);
                return new List<Item>();
            }

            SearchItemModel searchResult =
                JsonConvert.DeserializeObject<SearchItemModel>(response.ResponseData);

            foreach (Item item in searchResult.items)
            {
                // Status names are compared exactly and with case, through List.Contains. An
                // unassigned item is kept only when assignee is null. A null assignee keeps every
                // pending item.
                if (mPendingStatuses.Contains(item.Status.Name) &&
                    (item.AssignedTo == null ? assignee == null : IsItemAssignedToUser(item.AssignedTo.Id, assignee)))
                    items.Add(item);
            }

            return items;
        }

        bool IsItemAssignedToUser(int userId, string assignee)
        {
            // A null assignee accepts every assignee, including unassigned items.
            if (assignee == null)
                return true;

            // Makes one user request per candidate item.
            User user = mUserHandler.GetByUserId(mSecurityToken, userId);
            return user != null && user.LoginId == assignee;
        }

        const string SEARCH_COLUMNS =
            "id,name,description,assigned_to,status,item_type,title,custom_fields";
        /// <summary>
        /// Passed as a string because NameValueCollection holds strings, so one call examines at
        /// most 50 items.
        /// </summary>
        const string SEARCH_RESULTS = "50";

        static log4net.ILog mLog = log4net.LogManager.GetLogger("ItemSearcher");
        string mSecurityToken;
        UserHandler mUserHandler;
        List<string> mPendingStatuses;
    }
}
