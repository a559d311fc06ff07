/*
 * Connects Plastic tasks to a Mantis server through a PHP endpoint. Every request URL is the
 * configured base URL, then the PHP path, then a query string. Replies are XML that is
 * deserialized into BugsGroup and its Bug entries, using the text encoding named in the
 * configuration. Branch lookups first take a task id from the branch name with the configured
 * prefix, then load that task. Network or parsing failures are logged, and callers get null or an
 * empty list. The connect, disconnect and check-in logging members do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Text;
using System.Xml.Serialization;

using log4net;

using Codice.Client.Common;
using Codice.Utils;
using System.Net.Http;


namespace Codice.Client.IssueTracker.Mantis
{
    /// <summary>
    /// Root object for XmlSerializer; the Bugs array holds the tasks from one reply.
    /// </summary>
    public class BugsGroup
    {
        public Bug[] Bugs;
    }

    public class Bug : PlasticTask
    {
        public string Reporter;
        public string Project;

        /// <summary>
        /// Owner is a view of Reporter, so setting one also changes the other.
        /// </summary>
        public override string Owner
        {
            get
            {
                return Reporter;
            }
            set
            {
                Reporter = value;
            }
        }
    }

    public class MantisExtension : IPlasticIssueTrackerExtension
    {
        public MantisExtension(IssueTrackerConfiguration config)
        {
            mConfig = config;
        }

        public void Connect()
        {
        }

        public void Disconnect()
        {
        }

        public string GetExtensionName()
        {
            return "Mantis Extension";
        }

        public bool TestConnection(IssueTrackerConfiguration configuration)
        {
            return MantisTestConnection.TestConnection(configuration);
        }

        public void LogCheckinResult(
            PlasticChangeset changeset,
            List<PlasticTask> tasks)
        {
        }

        public void UpdateLinkedTasksToChangeset(
            PlasticChangeset changeset,
            List<string> tasks)
        {
        }

        /// <summary>
        /// A branch without the prefix or digits gives an empty id, and LoadTask then returns null
        /// without sending a request.
        /// </summary>
        public PlasticTask GetTaskForBranch(string fullBranchName)
        {
            string taskId = ExtensionServices.GetTaskIdFromFullBranchName(
                fullBranchName, mConfig.GetValue(BRANCH_PREFIX_KEY));

            return LoadTask(taskId);
        }

        /// <summary>
        /// Sends one request per branch, and Dictionary.Add throws if the list repeats a branch
        /// name. Branches that fail or have no task are stored with a null value.
        /// </summary>
        public Dictionary<string, PlasticTask> GetTasksForBranches(List<string> fullBranchNames)
        {
            Dictionary<string, PlasticTask> tasks = new Dictionary<string, PlasticTask>();

            foreach (string fullBranchName in fullBranchNames)
            {
                string taskId = ExtensionServices.GetTaskIdFromFullBranchName(
                    fullBranchName, mConfig.GetValue(BRANCH_PREFIX_KEY));

                tasks.Add(fullBranchName, LoadTask(taskId));
            }

            return tasks;
        }

        /// <summary>
        /// The show-bug path is a format string whose default is "/view.php?id={0}". Id 12
        /// therefore opens the base URL followed by "/view.php?id=12", passed to the shell so the
        /// system's default handler opens it.
        /// </summary>
        public void OpenTaskExternally(string taskId)
        {
            string baseUrl = mConfig.GetValue(BASE_URL_KEY);
            string showBugPhpPath = mConfig.GetValue(SHOW_BUG_PHP_KEY);
            string url = baseUrl + showBugPhpPath;

            ProcessStartInfo startInfo = new ProcessStartInfo(
                string.Format(url, taskId));
            startInfo.UseShellExecute = true;

            Process.Start(startInfo);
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

        /// <summary>
        /// Failures give an empty list, but an empty reply comes back from ExecutePendingTasksQuery
        /// as null, so callers can receive either.
        /// </summary>
        public List<PlasticTask> GetPendingTasks()
        {
            string url = mConfig.GetValue(BASE_URL_KEY) + mConfig.GetValue(PLASTIC_PHP_KEY) + SEARCH_PENDING_PARAM;

            try
            {
                return ExecutePendingTasksQuery(url);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Unable to retrieve all pending tasks: {0}", e.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, e.StackTrace);
                return new List<PlasticTask>();
            }
        }

        public List<PlasticTask> GetPendingTasks(string assignee)
        {
            string url = mConfig.GetValue(BASE_URL_KEY) + mConfig.GetValue(PLASTIC_PHP_KEY)
                + string.Format(SEARCH_PENDING_BY_USER_PARAM, assignee);

            try
            {
                return ExecutePendingTasksQuery(url);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Unable to retrieve pending tasks for user '{0}': {1}", assignee, e.Message);

                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, e.StackTrace);
                return new List<PlasticTask>();
            }
        }

        /// <summary>
        /// Request, reading and XML errors are not caught here; the GetPendingTasks overloads log
        /// them.
        /// </summary>
        List<PlasticTask> ExecutePendingTasksQuery(string uri)
        {
            if (string.IsNullOrEmpty(uri))
                return new List<PlasticTask>();

            using (HttpWebResponse response = (HttpWebResponse)
                ((HttpWebRequest)WebRequest.Create(uri)).GetResponse())
            {
                XmlSerializer xmlSer = new XmlSerializer(typeof(BugsGroup));
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), GetEncodingFromConfig()))
                {
                    BugsGroup bugsGroup = (BugsGroup)xmlSer.Deserialize(reader);

                    if (bugsGroup == null || bugsGroup.Bugs.Length == 0)
                        return null;

                    return new List<PlasticTask>(bugsGroup.Bugs);
                }
            }
        }

        public void MarkTaskAsOpen(
            string taskId, string assignee)
        {
            // Leading zeros are trimmed from the id, so "0042" is sent as 42. The response body is
            // never read; the response is only disposed.
            string url = mConfig.GetValue(BASE_URL_KEY) + mConfig.GetValue(PLASTIC_PHP_KEY)
                + string.Format(OPEN_TASK_PARAMS, taskId.TrimStart('0'), assignee);

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)((HttpWebRequest)WebRequest.Create(url)).GetResponse()) { }
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Unable to open task '{0}' and assign it to user '{1}': {2}",
                    taskId, assignee, e.Message);

                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, e.StackTrace);
            }
        }

        /// <summary>
        /// Looks up the lower-cased configured name with Encoding.GetEncoding. An empty name falls
        /// back to UTF-8, and so does one that GetEncoding rejects, after logging it. Null is
        /// returned only when there is no configuration.
        /// </summary>
        Encoding GetEncodingFromConfig()
        {
            if (mConfig == null)
                return null;

            string strEncoding = mConfig.GetValue(ENCODING_KEY).ToLower();

            try
            {
                if (!string.IsNullOrEmpty(strEncoding))
                    return Encoding.GetEncoding(strEncoding);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error parsing specified encoding in the config file: {0}. More info: {1}", strEncoding, ex.Message);
            }

            return Encoding.UTF8;
        }

        /// <summary>
        /// Builds base URL + PHP path + "?getbugs=" + id and returns the first bug in the reply. An
        /// empty id, an empty reply or any failure gives null, and failures are logged.
        /// </summary>
        PlasticTask LoadTask(string taskId)
        {
            if (string.IsNullOrEmpty(taskId))
                return null;

            try
            {
                string url = string.Format("{0}{1}{2}{3}",
                    mConfig.GetValue(BASE_URL_KEY), mConfig.GetValue(PLASTIC_PHP_KEY), GET_BUGS_PARAM, taskId);

                using (HttpWebResponse response = (HttpWebResponse)
                    ((HttpWebRequest)WebRequest.Create(url)).GetResponse())
                {
                    XmlSerializer xmlSer = new XmlSerializer(typeof(BugsGroup));
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), GetEncodingFromConfig()))
                    {
                        BugsGroup bugsGroup = (BugsGroup)xmlSer.Deserialize(reader);

                        if (bugsGroup == null || bugsGroup.Bugs.Length == 0)
                            return null;

                        return bugsGroup.Bugs[0];
                    }
                }
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Unable to retrieve task data for id {0}: {1}", taskId, e.Message);

                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Supplies every URL part, the branch prefix and the encoding; each value is read again on
        /// every call.
        /// </summary>
        IssueTrackerConfiguration mConfig;

        static readonly ILog mLog = LogManager.GetLogger("extensions");
        /// <summary>
        /// Query strings added after the PHP path; the formatted ones get a user name, or an id and
        /// a user name, put in their placeholders.
        /// </summary>
        const string GET_BUGS_PARAM = "?getbugs=";
        const string SEARCH_PENDING_PARAM = "?pending=1";
        const string SEARCH_PENDING_BY_USER_PARAM = "?pending=1&user={0}";
        const string OPEN_TASK_PARAMS = "?opentask={0}&user={1}";

        /// <summary>
        /// Parameter names that MantisExtensionFactory and MantisTestConnection also use to declare
        /// and read the same values.
        /// </summary>
        internal const string BASE_URL_KEY = "Mantis Base URL";
        internal const string USER_KEY = "User name";
        internal const string BRANCH_PREFIX_KEY = "Branch prefix";
        internal const string PLASTIC_PHP_KEY = "Plastic PHP path";
        internal const string SHOW_BUG_PHP_KEY = "Show bug PHP path";
        internal const string ENCODING_KEY = "Encoding";
    }
}
