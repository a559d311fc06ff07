/*
 * Each test registers a trigger through WithTrigger, which deletes it in a finally block even when
 * the action fails, so no test leaves behind a trigger that could act on the others' calls.
 * NewTrigger gives every trigger a random name, so triggers from different tests never clash. The
 * trigger's path is the command it runs, such as "true" or "false", or "webtrigger" followed by a
 * URL.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Server.Tests.Start;
using Stubs.WebTriggerReceiver;
using Xunit;

namespace Server.Tests.ServerCore
{
    // Triggers are the server's, for every repository: each test deletes the one it creates.
    [Collection("Server")]
    public class TriggerTests
    {
        public TriggerTests(StartedServer server)
        {
            mServer = server;
            mHandlers = new HandlerTests(server);
        }

        [Fact]
        public void TriggerIsCreatedListedAndDeleted()
        {
            ITriggerHandler triggers = mServer.Remote<ITriggerHandler>();
            // A mkrep trigger that runs after the event, with "true" as its command, so it has no
            // effect on other tests while it exists.
            TriggerInfo trigger = triggers.CreateTrigger(NewTrigger(EnumTriggerType.mkrep, EnumTriggerEventType.after, "true"));

            // The list is filtered by trigger type, event and repository type; the created trigger
            // must match all three.
            Assert.Contains(trigger.Name, triggers.GetTriggerList(
                EnumTriggerType.mkrep, EnumTriggerEventType.after, RepositoryType.VCS).Select(t => t.Name));

            triggers.DeleteTrigger(trigger);
            // The full list, unfiltered, shows the delete removed the trigger everywhere.
            Assert.DoesNotContain(trigger.Name, triggers.GetFullTriggerList(RepositoryType.VCS).Select(t => t.Name));
        }

        /// <summary>
        /// With "false" the before trigger fails and the check-in is refused, so the main branch
        /// stays at changeset 0; with "true" it succeeds and changeset 1 is created.
        /// </summary>
        [Theory]
        [InlineData("false", false)]
        [InlineData("true", true)]
        public void BeforeCheckinTriggerLetsTheCheckinRunOnlyWhenItSucceeds(string command, bool bCheckedIn)
        {
            RepositoryInfo rep = mHandlers.NewRepository();
            long mainId = mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id).Id;

            Exception e = WithTrigger(NewTrigger(EnumTriggerType.checkin, EnumTriggerEventType.before, command),
                () => Record.Exception(() => mHandlers.CheckIn(rep, mainId, 0, "a.txt", "a")));

            Assert.Equal(bCheckedIn, e == null);
            Assert.Equal(bCheckedIn ? 1 : 0, mServer.Remote<IItemHandler>().GetLastChangesetOnBranch(rep.Id, mainId).ChangesetId);
        }

        [Fact]
        public void ABeforeTriggerRefusalReachesTheClientAsATriggerError()
        {
            Exception e = WithTrigger(NewTrigger(EnumTriggerType.mkrep, EnumTriggerEventType.before, "false"),
                () => Record.Exception(() => mHandlers.NewRepository()));

            // A refused before trigger reaches the client as its own exception type, not as a
            // plain CmException.
            Assert.IsType<CmBeforeTriggerException>(e);
        }

        [Fact]
        public void TriggerRunsAnExecutableWhosePathHoldsAnApostrophe()
        {
            // The folder name holds an apostrophe, so the path inside the command must survive it.
            string dir = Path.Combine(Path.GetTempPath(), "trigger-" + Guid.NewGuid().ToString("N"), "it's");
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "true");
            // A link named "true" inside that folder points to /bin/true, so the trigger runs a
            // command that succeeds.
            File.CreateSymbolicLink(exe, "/bin/true");
            RepositoryInfo rep = mHandlers.NewRepository();
            long mainId = mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id).Id;

            // The path is in double quotes and followed by an argument; the check-in creates
            // changeset 1 only if the quoted executable ran and succeeded.
            long cset = WithTrigger(NewTrigger(EnumTriggerType.checkin, EnumTriggerEventType.before, "\"" + exe + "\" x"),
                () => mHandlers.CheckIn(rep, mainId, 0, "a.txt", "a"));

            Assert.Equal(1, cset);
        }

        [Fact]
        public void WebTriggerPostsTheNewRepositoryToItsUrl()
        {
            // The receiver listens on a free port and answers each post with 200 OK.
            using (WebTriggerReceiver receiver = new WebTriggerReceiver(StartedServer.FreePort(), HttpStatusCode.OK))
            {
                RepositoryInfo rep = WithTrigger(
                    NewTrigger(EnumTriggerType.mkrep, EnumTriggerEventType.after, "webtrigger " + receiver.Url),
                    () => mHandlers.NewRepository());

                // The body is waited for for up to 10 seconds, and it must name the repository the
                // after trigger fired for.
                Assert.True(receiver.Bodies.TryTake(out string body, TimeSpan.FromSeconds(10)));
                Assert.Contains(rep.Name, body);
            }
        }

        [Fact]
        public void MoveBranchTriggerLetsTheMainBranchBeRenamed()
        {
            RepositoryInfo rep = mHandlers.NewRepository();
            IBranchHandler branches = mServer.Remote<IBranchHandler>();
            long mainId = branches.GetMainBranch(rep.Id).Id;

            // The lambda returns 0 only because WithTrigger needs a Func with a result.
            WithTrigger(NewTrigger(EnumTriggerType.mvbranch, EnumTriggerEventType.before, "true"),
                () => { branches.RenameBranch(rep.Id, mainId, "/trunk"); return 0; });

            Assert.Contains("/trunk", branches.GetBranchList(rep.Id).Select(b => b.Name));
        }

        /// <summary>
        /// Creates the trigger, runs the action, and deletes the trigger in finally, so a throwing
        /// action still removes it; the action's result is passed back to the caller.
        /// </summary>
        T WithTrigger<T>(TriggerInfo trigger, Func<T> action)
        {
            ITriggerHandler triggers = mServer.Remote<ITriggerHandler>();
            TriggerInfo created = triggers.CreateTrigger(trigger);
            try
            {
                return action();
            }
            finally
            {
                triggers.DeleteTrigger(created);
            }
        }

        /// <summary>
        /// Eight hex characters of a new Guid give the trigger a unique name; the filter is left
        /// empty.
        /// </summary>
        static TriggerInfo NewTrigger(EnumTriggerType type, EnumTriggerEventType eventType, string path)
        {
            return new TriggerInfo
            {
                Name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8),
                Type = type, EventType = eventType, Path = path, Filter = string.Empty
            };
        }

        readonly StartedServer mServer;
        readonly HandlerTests mHandlers;
    }
}
