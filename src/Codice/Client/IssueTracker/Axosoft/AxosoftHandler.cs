/*
 * Connects the issue-tracker extension to the tracker's REST API. The constructor reads the
 * configuration and builds an ItemHandler for each of defects, tasks, features and incidents, plus
 * user and status handlers, with URLs made by LinkUrlBuilder. It then gets an access token and
 * resolves the custom field names used for check-in logs. Later calls reuse that token and those
 * handlers. A fetched Item becomes a PlasticTask by joining the configured prefix to the
 * zero-padded id and resolving owner and status names with further requests.
 */
using System;
using System.Collections.Generic;

using log4net;

using Codice.Axosoft.AxosoftAPI;

namespace Codice.Client.IssueTracker.Axosoft
{
    internal class AxosoftHandler
    {
        /// <summary>
        /// Order matters here: handlers are built before the token is requested, and the token is
        /// obtained before InitializeCustomFieldNames, which sends it with each lookup. An
        /// exception is logged, not rethrown, so every field after the failing step stays null. For
        /// example, an authentication failure leaves the token and all four custom field names
        /// null.
        /// </summary>
        public AxosoftHandler(
            IssueTrackerConfiguration config,
            AxosoftLinkStore linkStore)
        {
            try
            {
                mConfig = config;
                mLinkStore = linkStore;

                string pendingStates = config.GetValue(
                    AxosoftConfigurationParameters.PENDING_STATES_PARAM);

                // Split keeps spaces and empty entries, so "Open, Done" gives "Open" and " Done";
                // a null setting throws here and setup ends in the catch.
                mPendingStatuses = new List<string>(
                    pendingStates.Split(new char[] { ',' }));

                // Handler URLs are the root URL plus a fixed path, or plus the service name the
                // link store holds for each kind; a kind with no link gets the bare root.
                LinkUrlBuilder urlBuilder = new LinkUrlBuilder(
                            mConfig.GetValue(AxosoftConfigurationParameters.AXOSOFT_ROOT_URL),
                            mLinkStore);

                mUserHandler = new UserHandler(
                    urlBuilder.GetUrl(AxosoftConstants.USERS_RELATIVE_URI));

                mStatusHandler = new StatusHandler(
                    urlBuilder.GetUrl(AxosoftConstants.STATUS_URI));

                mDefectHandler = new ItemHandler(
                    urlBuilder.GetServiceUrl(
                        AxosoftConstants.DEFECT_AXOSOFT_ID),
                    AxosoftConstants.DEFECT_AXOSOFT_ID);

                mTaskHandler = new ItemHandler(
                    urlBuilder.GetServiceUrl(
                        AxosoftConstants.TASK_AXOSOFT_ID),
                    AxosoftConstants.TASK_AXOSOFT_ID);

                mFeatureHandler = new ItemHandler(
                    urlBuilder.GetServiceUrl(
                        AxosoftConstants.FEATURE_AXOSOFT_ID),
                    AxosoftConstants.FEATURE_AXOSOFT_ID);

                mIncidentHandler = new ItemHandler(
                    urlBuilder.GetServiceUrl(
                        AxosoftConstants.INCIDENT_AXOSOFT_ID),
                    AxosoftConstants.INCIDENT_AXOSOFT_ID);

                // Throws on a failed or rejected token request, which skips the custom field
                // lookup.
                mSecurityToken = GenerateSecurityToken(config);

                InitializeCustomFieldNames(config);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("OnTimeExtension: {0}\n\t{1}", e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Runs one search per kind in the fixed order defects, tasks, features, incidents, so the
        /// result is grouped by kind. Each converted item triggers further owner and status
        /// requests.
        /// </summary>
        public List<PlasticTask> GetPendingItems(string assignee)
        {
            List<PlasticTask> finalResult = new List<PlasticTask>();

            ItemSearcher itemSearcher = new ItemSearcher(
                mSecurityToken, mUserHandler, mPendingStatuses);

            finalResult.AddRange(ItemsToPlasticTasks(
                itemSearcher.SearchPending(mDefectHandler.Url, assignee)));

            finalResult.AddRange(ItemsToPlasticTasks(
                itemSearcher.SearchPending(mTaskHandler.Url, assignee)));

            finalResult.AddRange(ItemsToPlasticTasks(
                itemSearcher.SearchPending(mFeatureHandler.Url, assignee)));

            finalResult.AddRange(ItemsToPlasticTasks(
                itemSearcher.SearchPending(mIncidentHandler.Url, assignee)));

            return finalResult;
        }

        /// <summary>
        /// The object type is compared case-sensitively with the *_AXOSOFT_PREFIX constants. An
        /// unknown type and an item that could not be fetched both log the same not-found error,
        /// while a failed update still counts as found.
        /// </summary>
        public void MarkAsOpen(string ontimeObjectType, int objectNumber, string assignee)
        {
            bool bFound = false;
            switch (ontimeObjectType)
            {
                case AxosoftConstants.DEFECT_AXOSOFT_PREFIX:
                    bFound = mDefectHandler.MarkAsOpen(mSecurityToken, objectNumber, mUserHandler, assignee);
                    break;

                case AxosoftConstants.TASK_AXOSOFT_PREFIX:
                    bFound = mTaskHandler.MarkAsOpen(mSecurityToken, objectNumber, mUserHandler, assignee);
                    break;

                case AxosoftConstants.FEATURE_AXOSOFT_PREFIX:
                    bFound = mFeatureHandler.MarkAsOpen(mSecurityToken, objectNumber, mUserHandler, assignee);
                    break;

                case AxosoftConstants.INCIDENT_AXOSOFT_PREFIX:
                    bFound = mIncidentHandler.MarkAsOpen(mSecurityToken, objectNumber, mUserHandler, assignee);
                    break;
            }

            if (!bFound)
                mLog.ErrorFormat(
                    "Unable to assign {0} '{1}' to {2}: {0} not found.",
                    ontimeObjectType,
                    objectNumber,
                    assignee);
        }

        List<PlasticTask> ItemsToPlasticTasks(List<Item> items)
        {
            List<PlasticTask> plasticTasks = new List<PlasticTask>();
            foreach (Item item in items)
            {
                plasticTasks.Add(BuildPlasticTaskFromItem(item));
            }

            return plasticTasks;
        }

        /// <summary>
        /// The four Get*ById wrappers differ only in which item handler they pass.
        /// </summary>
        public PlasticTask GetDefectById(int id)
        {
            return GetPlasticTaskById(id, mDefectHandler);
        }

        public PlasticTask GetTaskById(int id)
        {
            return GetPlasticTaskById(id, mTaskHandler);
        }

        public PlasticTask GetFeatureById(int id)
        {
            return GetPlasticTaskById(id, mFeatureHandler);
        }

        public PlasticTask GetIncidentById(int id)
        {
            return GetPlasticTaskById(id, mIncidentHandler);
        }

        /// <summary>
        /// An unrecognised object type matches no case, so nothing is written or logged.
        /// </summary>
        public void AppendCheckingLog(
            string ontimeObjectType,
            int objectNumber,
            string textToAppend)
        {
            switch (ontimeObjectType)
            {
                case AxosoftConstants.DEFECT_AXOSOFT_PREFIX:
                    UpdateItem(
                        objectNumber,
                        mDefectHandler,
                        mPlasticDefectsField,
                        textToAppend);
                    break;

                case AxosoftConstants.TASK_AXOSOFT_PREFIX:
                    UpdateItem(
                        objectNumber,
                        mTaskHandler,
                        mPlasticTasksField,
                        textToAppend);
                    break;

                case AxosoftConstants.FEATURE_AXOSOFT_PREFIX:
                    UpdateItem(
                        objectNumber,
                        mFeatureHandler,
                        mPlasticFeatureField,
                        textToAppend);
                    break;

                case AxosoftConstants.INCIDENT_AXOSOFT_PREFIX:
                    UpdateItem(
                        objectNumber,
                        mIncidentHandler,
                        mPlasticIncidentField,
                        textToAppend);
                    break;
            }
        }

        /// <summary>
        /// Returns null both when the item could not be fetched, logged at debug level, and when
        /// fetching or conversion threw, logged as an error; callers cannot tell the two apart.
        /// </summary>
        PlasticTask GetPlasticTaskById(int id, ItemHandler handler)
        {
            try
            {
                Item item = handler.GetById(mSecurityToken, id);
                if (item == null)
                {
                    LogEmptyObject(handler.ObjectType, id);
                    return null;
                }

                return BuildPlasticTaskFromItem(item);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("OnTimeExtension: {0}\n\t{1}", e.Message, e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// A null token, from a failed request, and an empty one, from an error reply, are both
        /// treated as authentication failure.
        /// </summary>
        string GenerateSecurityToken(IssueTrackerConfiguration config)
        {
            string securityToken = AccessTokenGenerator.GenerateSecurityToken(config);
            if (string.IsNullOrEmpty(securityToken))
                throw new Exception("Authentication error");

            return securityToken;
        }

        /// <summary>
        /// Looks up the same configured label once per kind, because custom fields are listed per
        /// type. A null result, from a failed request or an unmatched label, later makes UpdateItem
        /// skip that kind.
        /// </summary>
        void InitializeCustomFieldNames(IssueTrackerConfiguration config)
        {
            CustomFieldHandler handler = new CustomFieldHandler();
            handler.Url =
                config.GetValue(AxosoftConfigurationParameters.AXOSOFT_ROOT_URL) +
                AxosoftConstants.CUSTOM_FIELD_URI;

            string customFieldName =
                mConfig.GetValue(AxosoftConfigurationParameters.PLASTIC_SCM_FIELD_NAME_PARAM);

            mPlasticDefectsField = handler.GetFieldNameFromFieldLabel(
                mSecurityToken,
                customFieldName,
                AxosoftConstants.DEFECT_PLASTIC_PREFIX);

            mPlasticTasksField = handler.GetFieldNameFromFieldLabel(
                mSecurityToken,
                customFieldName,
                AxosoftConstants.TASK_PLASTIC_PREFIX);

            mPlasticFeatureField = handler.GetFieldNameFromFieldLabel(
                mSecurityToken,
                customFieldName,
                AxosoftConstants.FEATURE_PLASTIC_PREFIX);

            mPlasticIncidentField = handler.GetFieldNameFromFieldLabel(
               mSecurityToken,
               customFieldName,
               AxosoftConstants.INCIDENT_PLASTIC_PREFIX);
        }

        /// <summary>
        /// Logs the missing item, the root URL, all four handler URLs and whether a token is held,
        /// all at debug level, without printing the token itself.
        /// </summary>
        void LogEmptyObject(string objectType, int id)
        {
            mLog.DebugFormat("OnTime Extension: {0} with id:{1} not found.", objectType, id);
            mLog.DebugFormat(
                "OnTime Extension: Base URL:{0}",
                mConfig.GetValue(AxosoftConfigurationParameters.AXOSOFT_ROOT_URL));
            mLog.DebugFormat(
                "OnTime Extension: DefectHandler URL:{0}", mDefectHandler.Url);
            mLog.DebugFormat(
                "OnTime Extension: TaskHandler URL:{0}", mTaskHandler.Url);
            mLog.DebugFormat(
                "OnTime Extension: FeatureHandler URL:{0}", mFeatureHandler.Url);
            mLog.DebugFormat(
                "OnTime Extension: IncidentHandler URL:{0}", mIncidentHandler.Url);

            if (string.IsNullOrEmpty(mSecurityToken))
            {
                mLog.DebugFormat("OnTime Extension: Auth GUID not initialized");
            }
            else
            {
                mLog.Debug("OnTime Extension: Auth GUID initialized");
            }
        }

        /// <summary>
        /// Dropping the last character turns a plural type such as "defects" into "defect" before
        /// the prefix lookup. An empty ItemType makes Remove throw, and a null Status throws at the
        /// status lookup.
        /// </summary>
        PlasticTask BuildPlasticTaskFromItem(Item item)
        {
            PlasticTask plasticTask = new PlasticTask();
            string axosoftType = item.ItemType.Remove(item.ItemType.Length - 1);
            // Zeros are added only below three digits: id 7 gives "007", while 1234 stays "1234".
            // With prefix "def" the task id is "def007", and a kind with no link gets the bare
            // number.
            string axosoftNumber = item.Id.ToString().PadLeft(3, '0');

            plasticTask.Id = mLinkStore.GetPlasticPrefix(axosoftType) + axosoftNumber;
            // An item without AssignedTo has no owner, like the unassigned user id.
            plasticTask.Owner = ResolveUserName(item.AssignedTo == null ?
                AxosoftConstants.NO_ASSIGNED_USER_ID : item.AssignedTo.Id);
            plasticTask.Status = ResolveStatus(item.Status.Id);
            plasticTask.Title = item.Name;
            plasticTask.Description = item.Description;

            return plasticTask;
        }

        string ResolveUserName(int userId)
        {
            // The item doesn't have any user assigned.
            if (userId == AxosoftConstants.NO_ASSIGNED_USER_ID)
                return string.Empty;

            User user = mUserHandler.GetByUserId(mSecurityToken, userId);
            // If the user was not found, return the user ID.
            if (user == null)
                return userId.ToString();

            return user.LoginId;
        }

        /// <summary>
        /// May return null if the request fails, or empty text if the reply has no data, so
        /// PlasticTask.Status can be either.
        /// </summary>
        string ResolveStatus(int statusId)
        {
            return mStatusHandler.GetStatusName(mSecurityToken, statusId);
        }

        /// <summary>
        /// Works as read-modify-write: it fetches the current item, edits its custom field
        /// dictionary and posts the whole item back. With no resolved field name it returns before
        /// any request. The update's reply is not read, so the debug message is logged whenever the
        /// call returns.
        /// </summary>
        void UpdateItem(
            int itemId,
            ItemHandler handler,
            string customField,
            string textToAppend)
        {
            if (string.IsNullOrEmpty(customField))
                return;

            Item defect = handler.GetById(mSecurityToken, itemId);

            if (defect == null)
            {
                mLog.ErrorFormat(
                    "OnTime SDK returned an invalid defect for {0} id: {1}",
                    handler.ObjectType,
                    itemId);
                return;
            }

            UpdatePlasticSCMCustomField(
                defect.CustomFields,
                textToAppend,
                customField);

            handler.UpdateItem(mSecurityToken, defect);

            mLog.DebugFormat(
                "OnTime Extension: {0} '{1}' updated", handler.ObjectType, itemId);
        }

        /// <summary>
        /// Appends to an existing non-null value with no separator, so "a" plus "b" gives "ab" and
        /// textToAppend must carry its own. A missing key or a null value is replaced by
        /// textToAppend alone.
        /// </summary>
        void UpdatePlasticSCMCustomField(
            Dictionary<string, object> customFields,
            string textToAppend,
            string plasticFieldName)
        {
            object value;
            if (customFields.TryGetValue(plasticFieldName, out value) && value != null)
            {
                customFields[plasticFieldName] = value.ToString() + textToAppend;
                return;
            }

            customFields[plasticFieldName] = textToAppend;
        }

        static readonly ILog mLog = LogManager.GetLogger("extensions");

        StatusHandler mStatusHandler;
        UserHandler mUserHandler;

        /// <summary>
        /// One handler per kind, bound to that kind's service URL and used for both reads and
        /// updates.
        /// </summary>
        ItemHandler mDefectHandler;
        ItemHandler mTaskHandler;
        ItemHandler mFeatureHandler;
        ItemHandler mIncidentHandler;

        /// <summary>
        /// Internal custom field names per kind; null means that kind's check-in log is not
        /// written.
        /// </summary>
        string mPlasticDefectsField;
        string mPlasticTasksField;
        string mPlasticFeatureField;
        string mPlasticIncidentField;

        /// <summary>
        /// Null if authentication failed in the constructor.
        /// </summary>
        string mSecurityToken;
        IssueTrackerConfiguration mConfig;
        AxosoftLinkStore mLinkStore;
        List<string> mPendingStatuses;
    }
}
