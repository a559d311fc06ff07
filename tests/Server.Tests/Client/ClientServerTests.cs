using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Annotate;
using Codice.Client.BaseCommands.Download;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.Utils;
using Server.Tests.ServerCore;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.Client
{
    // The client library's jobs that the server and its web admin call, on data the started server holds.
    [Collection("Server")]
    public class ClientServerTests
    {
        /// <summary>
        /// xUnit injects the collection's single StartedServer. Every test here shares that one
        /// process and its port.
        /// </summary>
        public ClientServerTests(StartedServer server)
        {
            mServer = server;
            // The HandlerTests instance is reused only for its NewRepository and CheckIn helpers,
            // which run against the same server.
            mCore = new HandlerTests(server);
        }

        [Fact]
        public void RepositorySpecIsResolvedThroughCmConnectionOnTheServer()
        {
            RepositoryInfo rep = mCore.NewRepository();

            // Resolves by name only, through the helper spec, so a matching GUID shows that the
            // lookup reached the repository just created.
            RepositoryInfo resolved = new RepositorySpecResolver().GetRepInfo(Spec(rep));

            Assert.Equal(rep.GUID, resolved.GUID);
        }

        [Fact]
        public void UnknownRepositorySpecIsRefusedByTheServer()
        {
            // The random suffix keeps the name from matching any repository that this or another
            // test has created.
            string name = "missing" + Guid.NewGuid().ToString("N");

            CmException error = Assert.Throws<CmException>(() => new RepositorySpecResolver().GetRepInfo(
                RepositorySpec.BuildFromNameAndResolvedServer(name, Server)));

            // The error has to name the missing repository, not just fail.
            Assert.Contains(name, error.Message);
        }

        [Fact]
        public void ChangesetDiffListsTheChangedFile()
        {
            RepositoryInfo rep = mCore.NewRepository();
            // Both check-ins go on the repository's main branch, whose id is asked of the server.
            long mainId = mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id).Id;
            long cs1 = mCore.CheckIn(rep, mainId, 0, "a.txt", "one\n");
            // The second check-in passes cs1 where the first passed 0, so a.txt changes from one
            // line to two across cs1..cs2.
            long cs2 = mCore.CheckIn(rep, mainId, cs1, "a.txt", "one\ntwo\n");

            List<ClientDiff> diffs = new DiffChangesetCmdImpl(null).Diff(
                Resolved(rep), cs1, cs2, DiffModifiers.None);

            // Only a.txt changed between the two changesets, so exactly one diff is expected, with
            // a path rooted at "/".
            Assert.Equal("/a.txt", Assert.Single(diffs).Diff.Path);
        }

        [Fact]
        public void AnnotateGivesEachLineTheChangesetThatWroteIt()
        {
            RepositoryInfo rep = mCore.NewRepository();
            long mainId = mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id).Id;
            long cs1 = mCore.CheckIn(rep, mainId, 0, "a.txt", "one\n");
            long cs2 = mCore.CheckIn(rep, mainId, cs1, "a.txt", "one\ntwo\n");

            List<AnnotateInfo> lines = AnnotateOperation.Run(Revision(rep, cs2, "a.txt"), null, null, Spec(rep),
                null, null, false, null, CmConnection.Get().GetItemHandler(Server), null);

            // Line "one" was written in cs1 and line "two" in cs2, so annotating a.txt at cs2
            // yields [cs1, cs2] in line order.
            Assert.Equal(new[] { cs1, cs2 }, lines.Select(l => l.Rev.Changeset).ToArray());
        }

        [Fact]
        public void DownloadConvertsLineEndingsAsEolConversionConfSays()
        {
            RepositoryInfo rep = mCore.NewRepository();
            long mainId = mServer.Remote<IBranchHandler>().GetMainBranch(rep.Id).Id;
            long cs1 = mCore.CheckIn(rep, mainId, 0, "a.txt", "one\ntwo\n");
            RevisionInfo rev = Revision(rep, cs1, "a.txt");
            // The conversion rules live in a config file shared by the whole process, so the test
            // saves its current text before overwriting it.
            string conf = ConfigFileLocation.GetConfigFilePath("eolconversion.conf");
            string output = Path.Combine(mServer.Dir, Guid.NewGuid().ToString("N") + ".txt");
            string saved = File.Exists(conf) ? File.ReadAllText(conf) : null;
            // Rule under test: .txt files get CRLF line endings. Example: "one\ntwo\n" should land
            // as "one\r\ntwo\r\n".
            File.WriteAllText(conf, "CRLF .txt\n");
            try
            {
                FileDownloader downloader = new FileDownloader(1, true, false, null);
                downloader.Download(Server, rep.Id, rev.Id, rev.Size, rev.Hash, rev.Type, output,
                    CmConnection.Get().GetItemHandler(Server));
                // The output file is read only after DownloadAll returns.
                downloader.DownloadAll();
            }
            finally
            {
                // Puts the config back as it was: it is deleted if it did not exist before, and
                // otherwise its saved text is rewritten. This keeps the rule from leaking into
                // other tests.
                if (saved == null) File.Delete(conf); else File.WriteAllText(conf, saved);
            }

            Assert.Equal("one\r\ntwo\r\n", File.ReadAllText(output));
        }

        [Fact]
        public void AFileNotFoundOnItsReplicationSourceIsNotReportedAsHavingNoSource()
        {
            // Given the same server, repository, changeset and path, the two messages must still
            // differ.
            Assert.NotEqual(
                DownloadMissingFileErrorMessageBuilder.GetNoReplicationSourceError(Server, "rep", 3, "/a.txt"),
                DownloadMissingFileErrorMessageBuilder.GetNotFoundOnSourceError(Server, "rep", 3, "/a.txt"));
        }

        RevisionInfo Revision(RepositoryInfo rep, long cset, string name)
        {
            // Loads the whole changeset tree from "/" and takes the root's direct child by exact,
            // case-sensitive name. It therefore finds only top-level items.
            return mServer.Remote<IItemHandler>().GetChangesetTree(rep.Id, cset, "/", TreeOptions.Recursive)
                .GetChildByName(name, StringComparison.Ordinal).RevInfo;
        }

        RepositorySpec Spec(RepositoryInfo rep)
        {
            return RepositorySpec.BuildFromNameAndResolvedServer(rep.Name, Server);
        }

        RepositoryInfo Resolved(RepositoryInfo rep)
        {
            // Goes through RepositorySpecResolver, the same path the first test checks, to get the
            // full repository info.
            return new RepositorySpecResolver().GetRepInfo(Spec(rep));
        }

        /// <summary>
        /// The same address form is used for every client call in this class.
        /// </summary>
        string Server { get { return "127.0.0.1:" + mServer.Port; } }

        readonly StartedServer mServer;
        readonly HandlerTests mCore;
    }
}
