/*
 * Runs one fixed task through four issue trackers and checks that each one returns it. Jira,
 * Mantis and Axosoft follow the same path. A local server object is started and seeded with the
 * task. The factory's configuration is taken, and Set fills its parameters by name. LoadTask then
 * connects, asks for the task of a branch built from the id, and disconnects. Polarion is read
 * over HttpClient and converted with WorkItemToPlasticTask, and Check compares each result with
 * the expected task.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

using Newtonsoft.Json;

using Codice.Client.IssueTracker;
using Codice.Client.IssueTracker.Axosoft;
using Codice.Client.IssueTracker.Jira;
using Codice.Client.IssueTracker.Mantis;
using Codice.Client.IssueTracker.Polarion.Data;

using IssueTrackerServers;

namespace IssueTrackerHost
{
    /// <summary>
    /// Does what the client host does with an issue tracker: loads its factory, completes the
    /// stored configuration with the tracker's parameters, builds the extension and loads a
    /// task, here from a stand-in of each tracker's server on 127.0.0.1. Polarion ships only its
    /// data classes, so its work items are read and converted directly. Exits 1 if a task
    /// doesn't come back as the tracker has it.
    /// </summary>
    static class Program
    {
        static int Main()
        {
            TrackerTask task = new TrackerTask
            {
                Id = "42",
                Title = "Crash on start",
                Description = "The server exits when the port is taken.",
                Status = "In Progress",
                Owner = "ann"
            };

            // Using &= instead of && means every tracker is loaded and printed even after an
            // earlier one fails; bOk only records whether any failed.
            bool bOk = true;
            bOk &= Check("Jira", LoadFromJira(task), task);
            bOk &= Check("Mantis", LoadFromMantis(task), task);
            bOk &= Check("Axosoft", LoadFromAxosoft(task), task);
            bOk &= Check("Polarion", LoadFromPolarion(task), task);

            return bOk ? 0 : 1;
        }

        static PlasticTask LoadFromJira(TrackerTask task)
        {
            using (JiraStandIn server = new JiraStandIn("ann", "secret"))
            {
                // The issue is stored under the key "PRJ-42" for id "42", matching the "Project
                // Key" parameter set below.
                server.AddIssue("PRJ-" + task.Id, task);

                IPlasticIssueTrackerExtensionFactory factory = new JiraExtensionFactory();
                IssueTrackerConfiguration configuration = factory.GetConfiguration(null);
                // Set throws ArgumentException when a parameter name is absent, so each name here
                // must match the factory's parameter name exactly, case included.
                Set(configuration, "Host", server.BaseUrl);
                Set(configuration, "REST URL", JiraStandIn.REST_PATH);
                Set(configuration, "User name", "ann");
                Set(configuration, "Password", "secret");
                Set(configuration, "Project Key", "PRJ");

                // The branch name is "scm" plus the id, "scm42" here, which LoadTask turns into
                // "/main/scm42".
                return LoadTask(factory, configuration, "scm" + task.Id);
            }
        }

        static PlasticTask LoadFromMantis(TrackerTask task)
        {
            using (MantisStandIn server = new MantisStandIn())
            {
                server.AddBug(task);

                IPlasticIssueTrackerExtensionFactory factory = new MantisExtensionFactory();
                IssueTrackerConfiguration configuration = factory.GetConfiguration(null);
                Set(configuration, "Mantis Base URL", server.BaseUrl);

                return LoadTask(factory, configuration, "scm" + task.Id);
            }
        }

        static PlasticTask LoadFromAxosoft(TrackerTask task)
        {
            using (AxosoftStandIn server = new AxosoftStandIn("ann", "secret", "client", "s3cr3t"))
            {
                // int.Parse throws FormatException for a non-numeric id; "42" parses to 42.
                server.AddItem("tasks", int.Parse(task.Id), task);

                IPlasticIssueTrackerExtensionFactory factory = new AxosoftExtensionFactory();
                IssueTrackerConfiguration stored = factory.GetConfiguration(null);
                Set(stored, "Axosoft Root URL", server.BaseUrl);
                Set(stored, "User", "ann");
                Set(stored, "Password", "secret");
                Set(stored, "Client ID", "client");
                Set(stored, "Client secret", "s3cr3t");

                // The filled configuration is passed back through GetConfiguration, and that
                // returned configuration, not stored itself, is what the extension is built from.
                return LoadTask(factory, factory.GetConfiguration(stored), "task" + task.Id);
            }
        }

        static PlasticTask LoadFromPolarion(TrackerTask task)
        {
            using (PolarionStandIn server = new PolarionStandIn("PRJ", "token"))
            {
                // The work item is a copy of the task whose id carries the "PRJ-" prefix of the
                // project given to the server.
                server.AddWorkItem(new TrackerTask
                {
                    Id = "PRJ-" + task.Id,
                    Title = task.Title,
                    Description = task.Description,
                    Status = task.Status,
                    Owner = task.Owner
                });

                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer token");
                    // Result blocks until the response arrives, and a failed request surfaces as
                    // an AggregateException instead of the inner HttpRequestException.
                    string json = client.GetStringAsync(
                        server.BaseUrl + server.WorkItemsPath).Result;

                    List<PlasticTask> tasks = WorkItemToPlasticTask.ConvertWorkItems(
                        JsonConvert.DeserializeObject<WorkItems>(json), "PRJ", true);

                    // An empty conversion gives null, which Check reports as "not loaded".
                    return tasks.Count == 0 ? null : tasks[0];
                }
            }
        }

        static PlasticTask LoadTask(
            IPlasticIssueTrackerExtensionFactory factory,
            IssueTrackerConfiguration configuration,
            string branchName)
        {
            IPlasticIssueTrackerExtension extension =
                factory.GetIssueTrackerExtension(configuration);

            // Connect runs before the try, so Disconnect is only called once Connect has returned
            // without throwing.
            extension.Connect();
            try
            {
                Console.WriteLine("{0}: connected to {1}",
                    factory.GetIssueTrackerName(), extension.GetExtensionName());

                return extension.GetTaskForBranch("/main/" + branchName);
            }
            finally
            {
                extension.Disconnect();
            }
        }

        static void Set(IssueTrackerConfiguration configuration, string name, string value)
        {
            // The first parameter whose name matches with ordinal, case-sensitive equality gets
            // the value; later ones with the same name are left unchanged.
            foreach (IssueTrackerConfigurationParameter parameter in
                     configuration.GetAllParameters())
            {
                if (parameter.Name == name)
                {
                    parameter.Value = value;
                    return;
                }
            }

            throw new ArgumentException("No parameter " + name);
        }

        static bool Check(string tracker, PlasticTask loaded, TrackerTask expected)
        {
            if (loaded == null)
            {
                Console.WriteLine("{0}: task {1} not loaded", tracker, expected.Id);
                return false;
            }

            Console.WriteLine("{0}: task {1} '{2}' [{3}] owner {4}",
                tracker, loaded.Id, loaded.Title, loaded.Status, loaded.Owner);

            // Only title, status and owner decide the result; the loaded id is printed but not
            // compared, and the description is not checked.
            return loaded.Title == expected.Title &&
                loaded.Status == expected.Status &&
                loaded.Owner == expected.Owner;
        }
    }
}
