/*
 * Connects branches, task ids and checkins to items in an Axosoft tracker. A task id is resolved
 * through the link store to a link that gives the item kind and the prefix to strip, and the rest
 * of the id must parse as an int. With no link, the kind defaults to defect and the whole id is
 * parsed. The kind and number then go to the handler, which reads an item, marks it open or
 * appends a checkin log built as HTML from the changeset and its children. Connect and Disconnect
 * do nothing.
 */
using System;
using System.Text;
using System.Collections.Generic;

using log4net;

using Codice.Client.Common;
using Codice.Axosoft.AxosoftAPI;

namespace Codice.Client.IssueTracker.Axosoft
{
    public class AxosoftExtension : IPlasticIssueTrackerExtension
    {
        /// <summary>
        /// The link store is built first because the handler takes it; both share the same
        /// configuration.
        /// </summary>
        internal AxosoftExtension(IssueTrackerConfiguration configuration)
        {
            mConfig = configuration;
            mLinkStore = new AxosoftLinkStore(mConfig);
            mHandler = new AxosoftHandler(mConfig, mLinkStore);
        }

        public string GetExtensionName()
        {
            return "Axosoft Extension";
        }

        public void Connect()
        {
        }

        public void Disconnect()
        {
        }

        /// <summary>
        /// Uses the configuration passed in, not the one this extension was built with, and
        /// succeeds when a non-empty token comes back.
        /// </summary>
        public bool TestConnection(IssueTrackerConfiguration configuration)
        {
            return !String.IsNullOrEmpty(AccessTokenGenerator.GenerateSecurityToken(configuration));
        }

        public void LogCheckinResult(
            PlasticChangeset changeset, List<PlasticTask> tasks)
        {
            // The HTML log is built once and appended unchanged to every task.
            string result = $"<html><body>{GetLogText(changeset)}</body></html>";

            foreach (PlasticTask task in tasks)
            {
                LogCheckinResultOnTask(task.Id, result);
            }
        }

        void LogCheckinResultOnTask(string taskId, string checkinResult)
        {
            AxosoftConfigurationLink link = mLinkStore.GetOnTimeLinkFromId(taskId);

            string linkObjectType = GetLinkObjectType(link);
            int linkNumber = GetLinkNumber(link, taskId);

            // An id whose number part does not parse is logged as a warning and skipped, so the
            // other tasks still get the log.
            if (linkNumber == -1)
            {
                mLog.WarnFormat("Unable to map specified identifier '{0}' to an Axosoft object. Retrieved object number: '{1}'", taskId, linkNumber);
                return;
            }

            mHandler.AppendCheckingLog(linkObjectType, linkNumber, checkinResult);
        }

        /// <summary>
        /// Does nothing for this tracker.
        /// </summary>
        public void UpdateLinkedTasksToChangeset(
            PlasticChangeset changeset, List<string> tasks)
        {
        }

        public PlasticTask GetTaskForBranch(string fullBranchName)
        {
            // Only the last branch segment is used as the task id: "/main/task12" loads "task12".
            return LoadTask(GetBranchName.FromFullBranchName(fullBranchName));
        }

        public Dictionary<string, PlasticTask> GetTasksForBranches(
            List<string> fullBranchNames)
        {
            Dictionary<string, PlasticTask> branchAndTasks = new Dictionary<string, PlasticTask>();

            foreach (string branchName in fullBranchNames)
            {
                // Add throws on a repeated branch name, and a branch with no item maps to null.
                branchAndTasks.Add(branchName, GetTaskForBranch(branchName));
            }

            return branchAndTasks;
        }

        public void OpenTaskExternally(string taskId)
        {
            if (mConfig == null)
                return;

            AxosoftConfigurationLink link = mLinkStore.GetOnTimeLinkFromId(taskId);

            if (link == null)
                return;

            // The factory gives the root URL a trailing slash, so appending the browse format and
            // filling {0} with 12 gives the root followed by ViewItem.aspx?type=tasks&id=12.
            string urlBase = mConfig.GetValue(BASE_URL_KEY) + link.AxosoftURI;

            // Unlike GetLinkNumber, int.Parse throws when the part after the prefix is not a
            // number.
            int itemId = int.Parse(taskId.Substring(link.PlasticPrefix.Length));

            // UseShellExecute lets the system open the URL with its default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = string.Format(urlBase, itemId),
                UseShellExecute = true
            });
        }

        public List<PlasticTask> LoadTasks(List<string> taskIds)
        {
            List<PlasticTask> tasks = new List<PlasticTask>();

            foreach (string taskId in taskIds)
            {
                tasks.Add(LoadTask(taskId));
            }

            return tasks;
        }

        public List<PlasticTask> GetPendingTasks()
        {
            // Passes a null assignee to the handler.
            return mHandler.GetPendingItems(null);
        }

        public List<PlasticTask> GetPendingTasks(string assignee)
        {
            return mHandler.GetPendingItems(assignee);
        }

        public void MarkTaskAsOpen(string taskId, string assignee)
        {
            if (mHandler == null || taskId == null)
                return;

            AxosoftConfigurationLink link = mLinkStore.GetOnTimeLinkFromId(taskId);
            string linkObjectType = GetLinkObjectType(link);
            int linkNumber = GetLinkNumber(link, taskId);

            mHandler.MarkAsOpen(linkObjectType, linkNumber, assignee);
        }

        /// <summary>
        /// Returns null when the handler or the id is missing, or when the item cannot be read.
        /// </summary>
        PlasticTask LoadTask(string taskId)
        {
            if (mHandler == null || taskId == null)
                return null;

            AxosoftConfigurationLink link = mLinkStore.GetOnTimeLinkFromId(taskId);
            string linkObjectType = GetLinkObjectType(link);
            int linkNumber = GetLinkNumber(link, taskId);

            PlasticTask task = LoadTaskFromAxosoftObject(linkObjectType, linkNumber);
            if (task == null)
            {
                mLog.DebugFormat("OnTime Extension: Retrieved Plastic Task is null." +
                    "Ontime Object:{0} OnTime ID:{1}", linkObjectType, linkNumber);

                return null;
            }

            mLog.DebugFormat("OnTime Extension: PlasticTask with id '{0}' retrieved sucessfully.", taskId);
            mLog.DebugFormat("OnTime Extension: PlasticTask: {0} - {1} - {2}", task.Id, task.Title, task.Owner);

            return task;
        }


        /// <summary>
        /// A number of -1 means the id did not parse, so no request is made; kinds other than the
        /// four ids in AxosoftDefaultLinks give null.
        /// </summary>
        PlasticTask LoadTaskFromAxosoftObject(
            string objectType, int objectNumber)
        {
            if (objectNumber == -1)
                return null;

            switch(objectType)
            {
                case AxosoftDefaultLinks.DEFECT_ID:
                    return mHandler.GetDefectById(objectNumber);
                case AxosoftDefaultLinks.TASK_ID:
                    return mHandler.GetTaskById(objectNumber);
                case AxosoftDefaultLinks.FEATURE_ID:
                    return mHandler.GetFeatureById(objectNumber);
                case AxosoftDefaultLinks.INCIDENT_ID:
                    return mHandler.GetIncidentById(objectNumber);
                default:
                    return null;  
            }
        }

        /// <summary>
        /// Recurses into child changesets, each adding its own header, item lines and closing
        /// &lt;br&gt; after its parent's; repository names, item names and extended info are
        /// HTML-encoded.
        /// </summary>
        string GetLogText(PlasticChangeset cset)
        {
            StringBuilder logText;

            logText = new StringBuilder();

            logText.AppendFormat("<b>Repository: </b><i>{0}</i> <b>Branch: </b><i>{1}</i> <b>Changeset: </b><i>{2}</i> <b>Affected revisions:</b><br>",
                ExtensionServices.EncodeHTMLSpecialChars(cset.Repository),
                GetBranchLink(cset),
                GetChangesetLink(cset));
            logText.Append(Environment.NewLine);

            foreach (PlasticItem item in cset.Items)
            {
                logText.AppendFormat("{0} {1} {2}<br>", item.Status,
                    ExtensionServices.EncodeHTMLSpecialChars(item.Name),
                    ExtensionServices.EncodeHTMLSpecialChars(item.ExtendedInfo));
            }

            logText.Append("<br>");

            foreach (PlasticChangeset child in cset.Children)
            {
                logText.Append(GetLogText(child));
            }

            return logText.ToString();
        }

        string GetChangesetLink(PlasticChangeset cset)
        {
            // For changeset 5 in repository r on server s:8087 the spec is cs:5@r@s:8087, which
            // GetLink escapes to cs:5%40r%40s:8087 and shows as 5.
            string spec = "cs:" + cset.Id + "@" + cset.Repository
                + "@" + cset.RepositoryServer;

            return GetLink(IssueTrackerExtensionConstants.CSET_DIFF_STRING,
                spec, cset.Id.ToString());
        }

        string GetBranchLink(PlasticChangeset cset)
        {
            string spec = "br:" + cset.Branch + "@" + cset.Repository
                + "@" + cset.RepositoryServer;

            return GetLink(IssueTrackerExtensionConstants.BRANCH_DIFF_STRING,
                spec, cset.Branch);
        }

        /// <summary>
        /// The spec is URL-escaped first and then HTML-encoded so it fits in the quoted href, while
        /// the shown name only needs HTML encoding.
        /// </summary>
        string GetLink(string objectType, string spec, string nameToShow)
        {
            return string.Format(
                APPLY_CLASS_REF, objectType,
                ExtensionServices.EncodeHTMLSpecialChars(ExtensionServices.EncodeURL(spec)),
                ExtensionServices.EncodeHTMLSpecialChars(nameToShow));
        }

        string GetLinkObjectType(AxosoftConfigurationLink link)
        {
            // With no link, the item is treated as a defect.
            if (link == null)
                return AxosoftDefaultLinks.DEFECT_ID;

            return link.AxosoftObject;
        }

        /// <summary>
        /// For a link whose PlasticPrefix is "task", id "task12" gives 12; with no link the whole
        /// id is parsed, and any text that does not parse as an int gives -1.
        /// </summary>
        int GetLinkNumber(AxosoftConfigurationLink link, string taskId)
        {
            string itemIdStr = taskId;
            if (link != null)
               itemIdStr = taskId.Substring(link.PlasticPrefix.Length);

            if(!int.TryParse(itemIdStr, out int itemId))
                return -1;

            return itemId;
        }

        IssueTrackerConfiguration mConfig;
        AxosoftHandler mHandler;
        AxosoftLinkStore mLinkStore;

        /// <summary>
        /// These names must match the parameter names the factory builds, since values are read by
        /// them; the four prefix keys also match the names GetDefaultAxosoftLink accepts.
        /// </summary>
        public const string BASE_URL_KEY = "Axosoft Root URL";
        public const string USER_KEY = "User";
        public const string PASSWORD_KEY = "Password";
        public const string CLIENT_ID_KEY = "Client ID";
        public const string CLIENT_SECRET_KEY = "Client secret";
        public const string CUSTOM_FIELD_NAME_KEY = "Plastic SCM custom field name";
        public const string PENDING_STATUS_LIST_NAME_KEY = "Pending status list";
        public const string DETAILS_LABEL_KEY = "Details";

        public const string DEFECT_PREFIX_KEY = "Defects prefix";
        public const string TASK_PREFIX_KEY = "Tasks prefix";
        public const string FEATURE_PREFIX_KEY = "Features prefix";
        public const string INCIDENT_PREFIX_KEY = "Incidents prefix";

        /// <summary>
        /// {0} is the object type, {1} the escaped spec and {2} the shown text.
        /// </summary>
        const string APPLY_CLASS_REF = "<a class=\"ApplyClass\" href=\"plastic://{0}={1}\">{2}</a>";

        static readonly ILog mLog = LogManager.GetLogger("OnTime");
    }
}
