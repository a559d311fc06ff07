using System.Collections.Generic;
using System.Net.Http;

using Newtonsoft.Json;

using Codice.Client.IssueTracker;
using Codice.Client.IssueTracker.Axosoft;
using Codice.Client.IssueTracker.Jira;
using Codice.Client.IssueTracker.Mantis;
using Codice.Client.IssueTracker.Polarion.Data;
using IssueTrackerServers;
using Xunit;

namespace Server.Tests.Client
{
    public class IssueTrackerExtensionTests
    {
        [Fact]
        public void JiraExtensionLoadsTheTaskOfABranch()
        {
            using (JiraStandIn server = new JiraStandIn("ann", "secret"))
            {
                server.AddIssue("PRJ-7", Task());

                // The branch scm7 and the project key PRJ lead to the issue PRJ-7 stored on the
                // server.
                PlasticTask task = LoadFromJira(server, "secret", "/main/scm7");

                Assert.Equal("PRJ-7", task.Id);
                AssertTask(task);
            }
        }

        [Fact]
        public void JiraExtensionWithAWrongPasswordLoadsNothing()
        {
            using (JiraStandIn server = new JiraStandIn("ann", "secret"))
            {
                server.AddIssue("PRJ-7", Task());

                // A rejected login yields a null task rather than an exception.
                Assert.Null(LoadFromJira(server, "wrong", "/main/scm7"));
            }
        }

        [Fact]
        public void MantisExtensionLoadsTasksAndPendingTasks()
        {
            using (MantisStandIn server = new MantisStandIn())
            {
                TrackerTask bug = Task();
                bug.Id = "7";
                server.AddBug(bug);

                IPlasticIssueTrackerExtensionFactory factory = new MantisExtensionFactory();
                IssueTrackerConfiguration configuration = factory.GetConfiguration(null);
                Set(configuration, "Mantis Base URL", server.BaseUrl);
                IPlasticIssueTrackerExtension extension =
                    factory.GetIssueTrackerExtension(configuration);

                AssertTask(extension.GetTaskForBranch("/main/scm7"));
                // Pending tasks are looked up by owner; the one bug belongs to ann.
                Assert.Single(extension.GetPendingTasks("ann"));
                // An id the server doesn't have gives a null entry at its index in the returned
                // list.
                Assert.Null(extension.LoadTasks(new List<string> { "8" })[0]);
            }
        }

        [Fact]
        public void AxosoftExtensionLoadsTheTaskOfABranch()
        {
            using (AxosoftStandIn server = new AxosoftStandIn("ann", "secret", "id", "key"))
            {
                server.AddItem("tasks", 7, Task());

                IPlasticIssueTrackerExtensionFactory factory = new AxosoftExtensionFactory();
                IssueTrackerConfiguration configuration = factory.GetConfiguration(null);
                Set(configuration, "Axosoft Root URL", server.BaseUrl);
                Set(configuration, "User", "ann");
                Set(configuration, "Password", "secret");
                Set(configuration, "Client ID", "id");
                Set(configuration, "Client secret", "key");

                // The filled configuration is passed back through GetConfiguration before the
                // extension is built, and the filled one itself is what TestConnection gets.
                IPlasticIssueTrackerExtension extension = factory.GetIssueTrackerExtension(
                    factory.GetConfiguration(configuration));
                PlasticTask task = extension.GetTaskForBranch("/main/task007");

                // Unlike Jira, the task id is the branch's whole last name, task007, not the
                // number the item is stored under.
                Assert.Equal("task007", task.Id);
                AssertTask(task);
                Assert.True(extension.TestConnection(configuration));
            }
        }

        [Fact]
        public void PolarionWorkItemsBecomeTasks()
        {
            using (PolarionStandIn server = new PolarionStandIn("PRJ", "token"))
            {
                TrackerTask item = Task();
                item.Id = "PRJ-7";
                server.AddWorkItem(item);

                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer token");
                    WorkItems workItems = JsonConvert.DeserializeObject<WorkItems>(
                        client.GetStringAsync(server.BaseUrl + server.WorkItemsPath).Result);

                    List<PlasticTask> tasks =
                        WorkItemToPlasticTask.ConvertWorkItems(workItems, "PRJ", true);

                    Assert.Single(tasks);
                    // The project prefix PRJ- is stripped, leaving 7 as the task id.
                    Assert.Equal("7", tasks[0].Id);
                    AssertTask(tasks[0]);
                }
            }
        }

        static PlasticTask LoadFromJira(JiraStandIn server, string password, string branch)
        {
            IPlasticIssueTrackerExtensionFactory factory = new JiraExtensionFactory();
            IssueTrackerConfiguration configuration = factory.GetConfiguration(null);
            Set(configuration, "Host", server.BaseUrl);
            Set(configuration, "REST URL", JiraStandIn.REST_PATH);
            Set(configuration, "User name", "ann");
            Set(configuration, "Password", password);
            Set(configuration, "Project Key", "PRJ");

            IPlasticIssueTrackerExtension extension =
                factory.GetIssueTrackerExtension(configuration);
            extension.Connect();
            return extension.GetTaskForBranch(branch);
        }

        static TrackerTask Task()
        {
            return new TrackerTask
            {
                Id = "7",
                Title = "Crash on start",
                Description = "The server exits when the port is taken.",
                Status = "In Progress",
                Owner = "ann"
            };
        }

        /// <summary>
        /// Only title, status and owner are compared, as the id takes a different form in each
        /// tracker.
        /// </summary>
        static void AssertTask(PlasticTask task)
        {
            Assert.NotNull(task);
            Assert.Equal("Crash on start", task.Title);
            Assert.Equal("In Progress", task.Status);
            Assert.Equal("ann", task.Owner);
        }

        /// <summary>
        /// Parameters are matched by display name; a name that matches none leaves the
        /// configuration unchanged without error, so a misspelt name only shows up as a failed
        /// lookup.
        /// </summary>
        static void Set(IssueTrackerConfiguration configuration, string name, string value)
        {
            foreach (IssueTrackerConfigurationParameter parameter in
                     configuration.GetAllParameters())
            {
                if (parameter.Name == name)
                    parameter.Value = value;
            }
        }
    }
}
