/*
 * Most tests make a repository of their own through HandlerTests and reach each handler over the
 * network with StartedServer.Remote, so they share the one started server without touching each
 * other's data. Results are checked through the handler getters or through find queries.
 * FindInRepository parses a query's text and runs it through the item handler against one
 * repository, returning the matching objects as a plain list. The theory at the end checks that
 * admin commands are refused to the user the tests run as, who is not the server's owner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.Client.BaseCommands.Find;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.ServerCore
{
    // Code reviews, subscriptions, links, find and the admin commands, through the started server.
    [Collection("Server")]
    public class ServiceTests
    {
        /// <summary>
        /// xUnit hands in the collection's shared StartedServer; HandlerTests is built over it to
        /// reuse its repository and check-in helpers.
        /// </summary>
        public ServiceTests(StartedServer server)
        {
            mServer = server;
            mHandlers = new HandlerTests(server);
        }

        [Fact]
        public void ReviewOfABranchGetsACommentAndIsDeleted()
        {
            RepositoryInfo rep = mHandlers.NewRepository();
            BranchInfo main = mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id);
            IReviewHandler reviews = mServer.Remote<IReviewHandler>();

            ReviewInfo review = reviews.CreateReview(rep.Id, new ReviewInfo
            {
                RepId = rep.Id, Title = "review main", TargetId = main.Id, TargetType = ObjectType.Branch
            });
            // The comment is tied to the review by its ReviewId, taken from the review the server
            // returned, not from the one sent.
            ReviewCommentInfo comment = reviews.CreateComment(rep.Id, new ReviewCommentInfo
            {
                RepId = rep.Id, ReviewId = review.Id, Comment = "looks fine", LocationSpec = string.Empty
            });

            comment.Comment = "fixed";
            Assert.Equal("fixed", reviews.EditComment(rep.Id, comment).Comment);

            // Finding the review by its id, before and after the delete, shows the delete through
            // the query side and not only through the review handler.
            Assert.Single(FindInRepository(rep, "find review where id = " + review.Id));
            reviews.DeleteReview(rep.Id, review.Id);
            Assert.Empty(FindInRepository(rep, "find review where id = " + review.Id));
        }

        [Fact]
        public void SubscriptionIsCreatedAndUpdated()
        {
            RepositoryInfo rep = mHandlers.NewRepository();
            ISubscriptionHandler subscriptions = mServer.Remote<ISubscriptionHandler>();
            SEID user = new SEID(Environment.UserName, false);

            subscriptions.CreateSubscription(rep.Id, SubscriptionType.Reviews, user);
            // The update replaces the Reviews type given at creation, so reading back None shows
            // the update took effect rather than the create.
            subscriptions.UpdateSubscription(rep.Id, SubscriptionType.None, user);

            Assert.Equal(SubscriptionType.None, subscriptions.GetSubscription(rep.Id, user).SubscriptionType);
        }

        [Fact]
        public void NewRepositoryListsTheMergeLinkType()
        {
            RepositoryInfo rep = mHandlers.NewRepository();

            // No link type is created here: "merge" is already in the list of a repository that
            // has just been made.
            Assert.Contains("merge", mServer.Remote<ILinkHandler>().GetLinkList(rep.Id).Select(l => l.Name));
        }

        [Fact]
        public void FindQueryReturnsTheMatchingBranch()
        {
            RepositoryInfo rep = mHandlers.NewRepository();
            IBranchHandler branches = mServer.Remote<IBranchHandler>();
            // The branch is named only "task7", with main as its parent; find later returns it
            // under its full name "/main/task7".
            branches.CreateBranch(new BranchInfo("task7") { RepId = rep.Id, ParentBranch = branches.GetMainBranch(rep.Id).Id });

            IList found = FindInRepository(rep, "find branch where name = 'task7'");

            Assert.Equal("/main/task7", Assert.IsType<BranchInfo>(Assert.Single(found.Cast<object>())).Name);
        }

        [Fact]
        public void InfoHandlerTellsTheServerInstanceTimeAndWebAdminPort()
        {
            IInfoHandler info = mServer.Remote<IInfoHandler>();

            Assert.NotNull(info.GetServerInstanceId());
            // The timestamp is taken as UTC ticks, and the one-minute window on either side leaves
            // room for the time the call takes and for small clock differences.
            Assert.InRange(new DateTime(info.GetUtcTimestamp(), DateTimeKind.Utc), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
            // With an SSL port, the web admin is served over HTTPS on its own SSL port.
            Assert.Equal(Codice.CM.Server.ServerConf.Get().GetWebAdminToolSslPort(), info.GetWebadminPortAndProtocol().Port);
        }

        [Fact]
        public void BranchIsRenamedHiddenFromFindAndDeleted()
        {
            RepositoryInfo rep = mHandlers.NewRepository();
            IBranchHandler branches = mServer.Remote<IBranchHandler>();
            BranchInfo task = branches.CreateBranch(new BranchInfo("task") { RepId = rep.Id, ParentBranch = branches.GetMainBranch(rep.Id).Id });

            // The rename takes the branch's full path, while the find below matches on the short
            // name 'done'.
            branches.RenameBranch(rep.Id, task.Id, "/main/done");
            branches.HideBranches(rep.Id, new List<long> { task.Id });
            Assert.Empty(FindInRepository(rep, "find branch where name = 'done'"));
            branches.UnhideBranches(rep.Id, new List<long> { task.Id });
            // Hiding takes the branch out of find results without deleting it, and unhiding brings
            // the same branch back.
            Assert.Single(FindInRepository(rep, "find branch where name = 'done'"));

            branches.DeleteBranch(rep.Id, task.Id, DeleteBranchOptions.None);
            Assert.DoesNotContain("/main/done", branches.GetBranchList(rep.Id).Select(b => b.Name));
        }

        [Fact]
        public void LabelIsRenamedMovedToAnotherChangesetAndDeleted()
        {
            RepositoryInfo rep = mHandlers.NewRepository();
            long mainId = mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id).Id;
            // The helper returns the id of the changeset it creates; the label is moved onto it
            // below.
            long cs1 = mHandlers.CheckIn(rep, mainId, 0, "a.txt", "a");
            IMarkerHandler markers = mServer.Remote<IMarkerHandler>();
            // The label starts on changeset 0, so finding it by its new name on cs1 shows both the
            // rename and the move.
            MarkerInfo label = markers.CreateMarker(rep.Id, new MarkerInfo { RepId = rep.Id, Name = "BL1", Changeset = 0 });

            markers.RenameMarker(rep.Id, label.Id, "BL2");
            markers.MarkChangeset(rep.Id, label.Id, cs1);
            Assert.Equal(cs1, markers.GetMarkerInfoByName(rep.Id, "BL2").Changeset);

            markers.DeleteMarker(rep.Id, label.Id);
            // The repository is new, so an empty list means the one label it had is gone.
            Assert.Empty(markers.GetMarkerList(rep.Id));
        }

        // The administrator is the repository server's owner; the user the tests run as is not.
        [Theory]
        [InlineData("backup enter rep")]
        [InlineData("reboot now")]
        public void AdminCommandIsRefusedToAUserWhoIsNotTheAdministrator(string command)
        {
            // Both cases expect the same refusal whatever the command asks for, so the repository
            // named in the first case never has to exist.
            CmException e = Assert.Throws<CmException>(() => mServer.Remote<IInfoHandler>().ExecuteAdminCommand(command));

            Assert.Contains("ONLY_ADMIN_CAN_EXECUTE_ADMIN_COMMAND", e.Message);
        }

        IList FindInRepository(RepositoryInfo rep, string find)
        {
            // The repository list is set to an empty list, and the repository to search is given
            // by the id passed to ExecuteSimpleQuery.
            Query query = FindQueryParser.Parse(find, null, null);
            query.Repositories = new ArrayList();
            return (IList)mServer.Remote<IItemHandler>().ExecuteSimpleQuery(rep.Id, query);
        }

        readonly StartedServer mServer;
        readonly HandlerTests mHandlers;
    }
}
