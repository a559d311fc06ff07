/*
 * Serves Git clients over TCP and translates between the server's branches, changesets and Xlinks
 * and Git commits, trees and submodules. GitTcpServer accepts connections on a background thread
 * and hands each client to the thread pool, where Server.Serve runs the Git protocol exchange.
 * During a push, GitPushTreeMapper pairs each tree node's revision id with its Git SHA and stores
 * the list of objects each commit added, using GitTreeWalker to diff the commit's tree against its
 * first parent's tree. The remaining static helpers build Git reference names, find the last
 * mapped changeset of a branch, list markers, create PktRef instances and build the Xlink
 * translator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Codice.GitRepo
{
/// <summary>
/// Records, for one pushed commit, which revision ids map to which Git SHAs and which objects the
/// commit added; mRevsMapped makes each revision id be saved at most once for the life of the
/// instance.
/// </summary>
class GitPushTreeMapper : Codice.Client.BaseCommands.Sync.GitChangesetPuller.ICommitTreeMapper{
	System.Collections.Generic.HashSet<long> mRevsMapped = new System.Collections.Generic.HashSet<long>();
	Codice.Client.BaseCommands.Sync.Storage.GitRevisionStorage mRevisionStorage;
	LibGit2Sharp.ObjectDatabase mGitDatabase;
	CommitObjectsStorage mCommitObjectsStorage;
	public GitPushTreeMapper(
		Codice.Client.BaseCommands.Sync.Storage.GitRevisionStorage revisionStorage,
		LibGit2Sharp.ObjectDatabase gitDatabase,
		CommitObjectsStorage commitObjectsStorage)
	{
		mRevisionStorage = revisionStorage;
		mGitDatabase = gitDatabase;
		mCommitObjectsStorage = commitObjectsStorage;
	}
	public void MapTrees(
		string commit,
		Codice.CM.Common.Tree.TreeNode tree,
		Codice.Foreign.TreeForeignNode foreignTree,
		System.Collections.Generic.Dictionary<string, long> reusedToAddedRevs,
		Codice.Client.BaseCommands.Sync.Pull.Trees.GitReferencesTreeRetriever gitReferencesTreeRetriever)
	{
		// A reference node or a missing tree gives nothing to map, but an empty object list is
		// still saved so the commit has an entry.
		if (foreignTree.IsReference || tree == null)
		{
			mCommitObjectsStorage.SaveCommitObjects(commit, new System.Collections.Generic.List<LibGit2Sharp.ObjectId>());
			return;
		}
		// The preferred route diffs the commit's tree against its first parent's tree in the Git
		// database; null means that diff was not possible.
		System.Collections.Generic.List<string> newCommitObjects = GetNewCommitObjectsFromGitPackage(commit);
		if (newCommitObjects != null)
		{
			mCommitObjectsStorage.SaveCommitObjects(commit, newCommitObjects);
			MapRevision(tree.RevInfo.Id, foreignTree.Revision);
			// Passing null as the object list stops MapNodes from collecting SHAs, because the
			// list was already taken from the package diff and saved.
			MapNodes(string.Empty, tree, foreignTree, null, reusedToAddedRevs);
			mRevisionStorage.FlushCaches();
			return;
		}
		// Fallback route: every SHA that gets mapped, starting with the root tree's revision, is
		// collected as a commit object, so the list holds the whole mapped tree rather than only
		// new objects.
		mLog.InfoFormat("The new commit objects for commit '{0}' will be calculated based on plastic information", commit);
		System.Collections.Generic.List<string> commitObjects = new System.Collections.Generic.List<string>();
		MapRevision(tree.RevInfo.Id, foreignTree.Revision);
		commitObjects.Add(foreignTree.Revision);
		MapNodes(string.Empty, tree, foreignTree, commitObjects, reusedToAddedRevs);
		// Caches are flushed after all mappings are written and before the object list is saved.
		mRevisionStorage.FlushCaches();
		mCommitObjectsStorage.SaveCommitObjects(commit, commitObjects);
	}
	/// <summary>
	/// Walks the tree depth first, pairing each child with the foreign child of the same name; when
	/// no foreign node exists, foreignChild is null and GetRevisionMapping receives null. Paths
	/// start with "/": from the root "" a child "a" becomes "/a" and its child "b" becomes "/a/b".
	/// </summary>
	void MapNodes(
		string path,
		Codice.CM.Common.Tree.TreeNode tree,
		Codice.Foreign.TreeForeignNode foreignTree,
		System.Collections.Generic.List<string> commitObjects,
		System.Collections.Generic.Dictionary<string, long> reusedToAddedRevs)
	{
		if (tree.ChildrenCount == 0)
			return;
		foreach (Codice.CM.Common.Tree.TreeNode child in tree.Children)
		{
			// Xlink nodes are skipped entirely, with no mapping and no descent.
			if (Codice.CM.Common.Tree.XlinkTreeNode.IsXlinkNode(child))
				continue;
			Codice.Foreign.TreeForeignNode foreignChild =
				foreignTree == null ? null : foreignTree.GetChildByName(child.Name);
			string childPath = path + "/" + child.Name;
			string revisionSha = Codice.Client.BaseCommands.Sync.GitRevisionTreeMapper.GetRevisionMapping(foreignChild, childPath, reusedToAddedRevs, mRevisionStorage);
			// A child with no resolvable SHA is skipped along with its whole subtree.
			if (Codice.Foreign.ForeignRevision.IsNullOrEmpty(revisionSha))
			{
				continue;
			}
			if (commitObjects != null)
			{
				commitObjects.Add(revisionSha);
			}
			MapRevision(child.RevInfo.Id, revisionSha);
			if (!child.HasChildren)
				continue;
			MapNodes(childPath, child, foreignChild, commitObjects, reusedToAddedRevs);
		}
	}
	void MapRevision(long revId, string revision)
	{
		if (mRevsMapped.Contains(revId))
			return;
		mRevsMapped.Add(revId);
		mRevisionStorage.SaveRevisionMapping(revId, revision);
	}
	/// <summary>
	/// Returns null when the commit is not in the database, has no parent, its first parent's tree
	/// cannot be read, or the tree walk throws; MapTrees treats null as the signal to fall back.
	/// </summary>
	System.Collections.Generic.List<string> GetNewCommitObjectsFromGitPackage(string commitSha)
	{
		LibGit2Sharp.Commit unpackCommit = mGitDatabase.Lookup(new LibGit2Sharp.ObjectId(commitSha), LibGit2Sharp.GitObjectType.Commit) as LibGit2Sharp.Commit;
		if (unpackCommit == null)
		{
			return null;
		}
		LibGit2Sharp.Commit parentInPackageCommit = null;
		// Only the first parent is used; for a merge commit the other parents are ignored.
		foreach (LibGit2Sharp.Commit parentCommit in unpackCommit.Parents)
		{
			parentInPackageCommit = parentCommit;
			break;
		}
		if (parentInPackageCommit == null)
		{
			return null;
		}
		LibGit2Sharp.Tree unpackTree = unpackCommit.Tree;
		LibGit2Sharp.Tree parentInPackageTree = null;
		// Reading Tree throws when the parent's tree object is missing from the database; the
		// exception is logged and turned into a null result.
		try
		{
			parentInPackageTree = parentInPackageCommit.Tree;
		}
		catch
		{
			mLog.DebugFormat("the parent tree is not in the package. commit {0}.", parentInPackageCommit.Sha);
		}
		if (unpackTree == null || parentInPackageTree == null)
		{
			return null;
		}
		try
		{
			return GitTreeWalker.GetNewShas(parentInPackageTree, unpackTree);
		}
		catch (Exception ex)
		{
			mLog.WarnFormat("libgit2sharp failed walking trees to calculate the new shas in commit '{0}'. Error: {1}", commitSha, ex.Message);
			mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
			return null;
		}
	}
	static Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("Git");
}
static class GitServerXlinkTranslator
{
    /// <summary>
    /// Resolves the Git URL and repository spec pairs for Xlinks. Mappings from configuration take
    /// precedence, and any other pair is derived from the server's base Git URL. Results are cached
    /// under one lock in two dictionaries, one per lookup key.
    /// </summary>
    class ServerXlinkRepositoryMapper :
        Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators.GitXlinkTranslator.IRepositoryMapper
    {
        Dictionary<Codice.CM.Common.RepositorySpec, Codice.Client.BaseCommands.Sync.Settings.Git.GitRepositoryMapping> mRepSpecMapping =
            new Dictionary<Codice.CM.Common.RepositorySpec, Codice.Client.BaseCommands.Sync.Settings.Git.GitRepositoryMapping>();
        Dictionary<string, Codice.Client.BaseCommands.Sync.Settings.Git.GitRepositoryMapping> mGitUrlMappings =
            new Dictionary<string, Codice.Client.BaseCommands.Sync.Settings.Git.GitRepositoryMapping>();
        readonly object mLock = new object();
        readonly string mGitBaseUrl;
        readonly string mPlasticServer;
        readonly Codice.GitRepo.Config.GitServerConfData mConfig;
        internal ServerXlinkRepositoryMapper(
            string gitBaseUrl, 
            string plasticServer, 
            Codice.GitRepo.Config.GitServerConfData config)
        {
            mGitBaseUrl = gitBaseUrl;
            mPlasticServer = plasticServer;
            mConfig = config;
        }
        public Codice.Client.BaseCommands.Sync.Settings.Git.GitRepositoryMapping GetRepositoryMapping(
            Codice.CM.Common.RepositorySpec repSpec)
        {
            lock (mLock)
            {
                Codice.Client.BaseCommands.Sync.Settings.Git.GitRepositoryMapping found;
                // A cache miss is followed by Add under the same lock, so the Add never meets a
                // duplicate key.
                if (mRepSpecMapping.TryGetValue(repSpec, out found))
                    return found;
                found = GetRepositoryMappingFromConfig(mConfig, repSpec);
                if (found == null)
                {
                    string repositoryUrl = mGitBaseUrl + "/" + repSpec.Name;
                    found = BuildRepositoryMapping(repSpec, repositoryUrl);
                }
                mRepSpecMapping.Add(repSpec, found);
                return found;
            }
        }
        public Codice.Client.BaseCommands.Sync.Settings.Git.GitRepositoryMapping GetRepositoryMapping(
            string gitUrl)
        {
            lock (mLock)
            {
                // A null URL returns null without caching anything.
                if (gitUrl == null)
                    return null;
                Codice.Client.BaseCommands.Sync.Settings.Git.GitRepositoryMapping found;
                if (mGitUrlMappings.TryGetValue(gitUrl, out found))
                    return found;
                found = GetRepositoryMappingFromConfig(mConfig, gitUrl);
                if (found == null)
                {
                    Codice.CM.Common.RepositorySpec repSpec = BuildRepSpecFromGitUrl(gitUrl);
                    found = BuildRepositoryMapping(repSpec, gitUrl);
                }
                mGitUrlMappings.Add(gitUrl, found);
                return found;
            }
        }
        static Codice.Client.BaseCommands.Sync.Settings.Git.GitRepositoryMapping GetRepositoryMappingFromConfig(
            Codice.GitRepo.Config.GitServerConfData config,
            string gitUrl)
        {
            foreach (Codice.Client.BaseCommands.Sync.Settings.Git.GitRepositoryMapping mapping in config.RepositoryMappings)
            {
                if (mapping.GitRepository.Url.Equals(gitUrl))
                    return mapping;
            }
            return null;
        }
        static Codice.Client.BaseCommands.Sync.Settings.Git.GitRepositoryMapping GetRepositoryMappingFromConfig(
            Codice.GitRepo.Config.GitServerConfData config,
            Codice.CM.Common.RepositorySpec repSpec)
        {
            foreach (Codice.Client.BaseCommands.Sync.Settings.Git.GitRepositoryMapping mapping in config.RepositoryMappings)
            {
                if (mapping.PlasticRepository.Equals(repSpec))
                    return mapping;
            }
            return null;
        }
        Codice.CM.Common.RepositorySpec BuildRepSpecFromGitUrl(string gitUrl)
        {
            int index = gitUrl.IndexOf("//");
            int index2 = gitUrl.IndexOf("/", index != -1 ? index + 2 : 0);
            string name = gitUrl.Substring(index2 + 1);
            Codice.CM.Common.RepositorySpec repSpec = 
                Codice.CM.Common.RepositorySpec.BuildFromNameAndResolvedServer(name, mPlasticServer);
            return repSpec;
        }
        Codice.Client.BaseCommands.Sync.Settings.Git.GitRepositoryMapping BuildRepositoryMapping(
            Codice.CM.Common.RepositorySpec repSpec,
            string gitUrl)
        {
            Codice.Client.BaseCommands.Sync.Settings.Git.GitRepositoryMapping result =
                new Codice.Client.BaseCommands.Sync.Settings.Git.GitRepositoryMapping();
            // Every derived mapping is marked relative and writable; only the unresolved-Xlink
            // skip flag comes from configuration.
            result.bIsRelativeServer = true;
            result.bIsWritable = true;
            result.PlasticRepository = repSpec;
            result.GitRepository = new Codice.Client.BaseCommands.Sync.Repository(gitUrl);
            result.bSkipUnresolvedXlinks = mConfig.SkipUnresolvedXlink;
            return result;
        }
    }
    static string mLocalPlasticServer;
    static string mLocalGitBaseUrl;
    const string GIT_PROTOCOL = "git://";
    const string HTTP_PROTOCOL = "http://";
    internal static void Initialize(
        string serverName,
        long plasticPort,
        bool bIsGitProtocol,
        long gitPort)
    {
        mLocalPlasticServer = serverName + ":" + plasticPort;
        string protocol = bIsGitProtocol ? GIT_PROTOCOL : HTTP_PROTOCOL;
        mLocalGitBaseUrl = protocol + serverName;
        bool isDefaultPort = bIsGitProtocol ?
            gitPort == 9418 :
            gitPort == 80;
        if (!isDefaultPort)
            mLocalGitBaseUrl += ":" + gitPort;
    }
    internal static Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators.GitXlinkTranslator
        Build(Codice.CM.Common.RepositoryInfo repInfo, 
        Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators.RepositoryTranslator.IPlasticOperationsBuilder
            plasticOperationsBuilder)
    {
        // Configuration is read on each call and every translator gets a fresh mapper, so cached
        // mappings live only as long as that translator.
        Codice.GitRepo.Config.GitServerConfData config = Codice.GitRepo.Config.GitServerConf.GetConfiguration();
        ServerXlinkRepositoryMapper pathToGitMapper =
            new ServerXlinkRepositoryMapper(mLocalGitBaseUrl, mLocalPlasticServer, config);
        Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators.GitXlinkTranslator.IgnoredEntries ignoredEntries =
            new Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators.GitXlinkTranslator.IgnoredEntries();
        ignoredEntries.GitUrls = config.SubmoduleUrlsToIgnore;
        ignoredEntries.RepNames = config.XlinkReposToIgnore;
        return new Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators.GitXlinkTranslator(
            repInfo, pathToGitMapper, plasticOperationsBuilder, ignoredEntries);
    }
}
/// <summary>
/// Static TCP front end for the Git protocol. Start and Stop share the static listener, thread and
/// stop flag.
/// </summary>
public class GitTcpServer
{
    /// <summary>
    /// The single byte sent repeatedly while waiting for the client to close its end.
    /// </summary>
    static byte[] POLL_BUFFER = new byte[1];
    static bool mStop = false;
    static System.Net.Sockets.TcpListener mListener;
    static long mPort = -1;
    static System.Threading.Thread mThread;
    /// <summary>
    /// Milliseconds to keep polling a client after the response has been written.
    /// </summary>
    const int MAX_GIT_CLIENT_WAIT = 10000;
    static Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("Git");
	public static void Start(long port)
	{
		mPort = port;
		mThread = new System.Threading.Thread(RunThread);
		mThread.IsBackground = true;
		mThread.Start();
	}
	/// <summary>
	/// When the accept thread has not yet created the listener, only the flag is set and the loop
	/// stops at its next check. On other platforms the socket is shut down first; stopping the
	/// listener makes the blocking accept throw, and the loop then sees the flag.
	/// </summary>
	public static void Stop()
	{
		mStop = true;
        if (mListener == null)
            return;
        if (!Codice.Utils.PlatformIdentifier.IsWindows())
            mListener.Server.Shutdown(System.Net.Sockets.SocketShutdown.Both);
        mListener.Stop();
        // Waits at most 100 ms for the accept thread and then drops the reference whether or not
        // it has ended.
        mThread.Join(100);
        mThread = null;
	}
	static void RunThread()
	{
		try
		{
            Codice.LogWrapper.LogManager.SetThreadContextProperty("ThreadId",
                "GitTcpServer-" + System.Threading.Thread.CurrentThread.ManagedThreadId);
			// Listens on every local interface.
			mListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, (int)mPort);
			mListener.Start();
            mLog.DebugFormat("GitTcpServer listening on port [{0}]", mPort);
            while (!mStop)
            {
                System.Net.Sockets.TcpClient client;
                try
                {
                    client = mListener.AcceptTcpClient();
                } 
                catch (Exception e)
                {
                    mLog.ErrorFormat("GitTcpServer error in accept {0}", e.Message);
                    mLog.DebugFormat("StackTrace: {0}", e.StackTrace);
                    continue;
                }
                // Each connection is handled on the thread pool, so the accept loop never waits on
                // a client.
                System.Threading.ThreadPool.QueueUserWorkItem(Serve, client);
            }
		}
		catch (Exception ex)
		{
			mLog.ErrorFormat("Error in git protocol gitserver thread: {0}", ex.Message);
			mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
		}
	}
	static void Serve(object state)
	{
		try
		{
			Codice.LogWrapper.LogManager.SetThreadContextProperty("ThreadId",
				"GitServerRequest-" + System.Threading.Thread.CurrentThread.ManagedThreadId);
			System.Net.Sockets.TcpClient cli = (System.Net.Sockets.TcpClient) state;
            string clientAddress = string.Empty;
			System.Net.Sockets.NetworkStream netStream = cli.GetStream();
			try
			{
				clientAddress = GetClientAddress(cli);
				// The same network stream is both the input and the output of the protocol
				// exchange.
				Server.Serve(netStream, netStream, clientAddress);
				netStream.Flush();
                // The connection stays open after the reply so the client can finish reading
                // before the server disconnects.
                WaitForGitClientToEnd(cli.Client, clientAddress);
			}
			finally
			{
                mLog.DebugFormat("Closing git client connection ({0})", clientAddress);
                cli.Client.Disconnect(true);
                netStream.Close();
			}
		}
		catch (Exception ex)
		{
			mLog.ErrorFormat("GitTcpServer caught an error: {0}", ex.Message);
			mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
		}
    }
    /// <summary>
    /// Sends one byte every 200 ms until Send throws, which happens once the client has closed, or
    /// until about 10 seconds pass. The elapsed time is logged only on the exception path.
    /// </summary>
    static void WaitForGitClientToEnd(System.Net.Sockets.Socket client, string clientAddress)
    {
        int tickCount = System.Environment.TickCount;
        try
        {
            while (System.Environment.TickCount - tickCount < MAX_GIT_CLIENT_WAIT)
            {
                client.Send(POLL_BUFFER, POLL_BUFFER.Length, System.Net.Sockets.SocketFlags.None);
                System.Threading.Thread.Sleep(200);
            }
        }
        catch
        {
            mLog.DebugFormat("Waited {0} ms for git socket client to be closed", (System.Environment.TickCount - tickCount));
        }
    }
    /// <summary>
    /// Returns an empty string when the remote endpoint is not an IP endpoint or has no address.
    /// </summary>
    static string GetClientAddress(System.Net.Sockets.TcpClient cli)
    {
        System.Net.IPEndPoint endPoint = cli.Client.RemoteEndPoint as System.Net.IPEndPoint;
        if (endPoint == null)
            return string.Empty;
        if (endPoint.Address != null)
            return endPoint.Address.ToString();
        return string.Empty;
    }
}
/// <summary>
/// Lists the Git object SHAs a tree contains that its parent tree does not.
/// </summary>
static class GitTreeWalker
{
	static internal List<string> GetNewShas(
		LibGit2Sharp.Tree parentTree,
		LibGit2Sharp.Tree tree)
	{
		// The parent tree is walked in full first, and the second walk stops at any SHA that walk
		// found, so shared subtrees are never entered.
		Dictionary<string, object> shasFromParentTree =
			WalkTree(parentTree, new Dictionary<string, object>());
		Dictionary<string, object> newShasToSend =
			WalkTree(tree, shasFromParentTree);
		return new System.Collections.Generic.List<string>(newShasToSend.Keys);
	}
	/// <summary>
	/// Iterative depth-first walk that returns the SHAs reachable from tree, including tree itself,
	/// that are not in shasAlreadyWalked. When the root is already known the result is empty.
	/// </summary>
	static Dictionary<string, object> WalkTree(
		LibGit2Sharp.Tree tree,
		Dictionary<string, object> shasAlreadyWalked)
	{
		Dictionary<string, object> result = new Dictionary<string, object>();
		if (shasAlreadyWalked.ContainsKey(tree.Sha))
			return result;
		result.Add(tree.Sha, null);
		Stack<LibGit2Sharp.Tree> pendingTreeToExplore = new Stack<LibGit2Sharp.Tree>();
		pendingTreeToExplore.Push(tree);
		// A single TreeEntryInfo is reused for every entry; each one's values are read before Next
		// overwrites them.
		LibGit2Sharp.TreeEntryInfo childInfo = new LibGit2Sharp.TreeEntryInfo();
		while(pendingTreeToExplore.Count > 0)
		{
			LibGit2Sharp.TreeIterator treeIterator = pendingTreeToExplore.Pop().Iterator;
			while(treeIterator.Next(childInfo))
			{
				string childSha = childInfo.TargetId.Sha;
				if (result.ContainsKey(childSha))
					continue;
				if (shasAlreadyWalked.ContainsKey(childSha))
					continue;
				// Entries of type Commit are Git submodule links that point into another
				// repository, so they are neither recorded nor followed.
				if (childInfo.Type == LibGit2Sharp.GitObjectType.Commit)
					continue;
				result.Add(childSha, null);
				if (childInfo.Type != LibGit2Sharp.GitObjectType.Tree)
					continue;
				LibGit2Sharp.Tree childAsTree = childInfo.Target as LibGit2Sharp.Tree;
				if (childAsTree == null)
					continue;
				// An empty subtree's SHA is recorded, but the tree is not pushed because it has
				// nothing to iterate.
				if (childAsTree.Count == 0)
					continue;
				pendingTreeToExplore.Push(childAsTree);
			}
		}
		return result;
	}
}
static class LastValidBranchReferenceCalculator
{
    /// <summary>
    /// Returns the Git reference mapped to the branch head or its nearest mapped, non-ignored
    /// ancestor, following parents only while they stay on this branch. Example: head 12 with
    /// parent 10 and parent 7, all on the branch, where only 7 is mapped, returns 7's mapping. If
    /// 10's parent lies on another branch, the result is null. A head of 0 also gives null.
    /// </summary>
    internal static string CalculateLastValidReference(
        Codice.CM.Common.RepId repId,
        Codice.CM.Common.BranchInfo branch, 
        ChangesetIgnorer ignorer,
        Codice.Client.BaseCommands.Sync.Storage.ReadonlySyncStorage readonlyStorage,
        IGitRepoFindQuery findQuery)
    {
        long currentCset = branch.Changeset;
        if (currentCset == 0)
            return null;
        // Fast path: a mapped head avoids the branch query altogether.
        if (readonlyStorage.HasChangesetMapping(currentCset) && !ignorer.IsIgnoredCset(currentCset))
            return readonlyStorage.GetChangesetMapping(currentCset);
        // Queries every changeset on this branch so the walk can tell when a parent leaves the
        // branch.
        Codice.CM.Common.Query q = new Codice.CM.Common.Query();
        q.ObjectType = Codice.CM.Common.EnumQueryObjectType.Changeset;
        Codice.CM.Common.Predicate preicate = new Codice.CM.Common.Predicate("=",
            new Codice.CM.Common.PredicateValue(branch.Id));
        preicate.Object1.SolvedValue = branch.Id;
        preicate.FieldType = Codice.CM.Common.EnumQueryAttributeType.ChangesetBranch;
        q.Conditions = preicate;
        System.Collections.IList queryResult = (System.Collections.IList)findQuery.ExecuteSimpleQuery(repId, q);
        Dictionary<long, long> childToParent = new Dictionary<long, long>();
        foreach (Codice.CM.Common.ChangesetInfo cinfo in queryResult)
            childToParent.Add(cinfo.ChangesetId, cinfo.ParentId);
        while (currentCset != 0)
        {
            // A changeset not on the branch ends the search with null.
            if (!childToParent.ContainsKey(currentCset))
                return null;
            string refName = readonlyStorage.GetChangesetMapping(currentCset);
            if (!Codice.Foreign.ForeignRevision.IsNullOrEmpty(refName) && 
                !ignorer.IsIgnoredCset(currentCset))
                return refName;
            if (!childToParent.TryGetValue(currentCset, out currentCset))
                return null;
        }
        return null;
    }
    /// <summary>
    /// Looks for gitserverhackdate.conf in the application folder. When it is missing, or its
    /// content does not parse exactly as "yyyy-MM-dd HH:mm:ss", the returned ignorer ignores
    /// nothing. When it parses, changesets later than that moment are ignored.
    /// </summary>
    internal static ChangesetIgnorer BuildChangesetIgnorer(
        Codice.CM.Common.RepId repId,
        IGitRepoFindQuery findQuery)
    {
        string limitDateFile = System.IO.Path.Combine(
            Codice.Utils.ApplicationLocation.GetAppPath(), "gitserverhackdate.conf");
        if (!System.IO.File.Exists(limitDateFile))
            return ChangesetIgnorer.BuildForProduction();
        try
        {
            string filecontent = System.IO.File.ReadAllText(limitDateFile);
            const string LIMIT_DATE_FORMAT = "yyyy-MM-dd HH:mm:ss";
            DateTime limitTimestamp = DateTime.ParseExact(filecontent,
                LIMIT_DATE_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
            mLog.InfoFormat("Going to ignore changesets after '{0}'", limitTimestamp);
            return ChangesetIgnorer.BuildForDebugging(
                repId, limitTimestamp, findQuery);
        }
        catch (Exception ex)
        {
            mLog.ErrorFormat("Error parsing '{0}' content. Error: {1}", 
                limitDateFile, ex.Message);
            return ChangesetIgnorer.BuildForProduction();
        }
    }
    /// <summary>
    /// Decides whether a changeset counts as absent when references are computed. A production
    /// instance has no cache and never ignores anything.
    /// </summary>
    internal class ChangesetIgnorer
    {
        ChangesetIgnorer()
        {
        }
        internal static ChangesetIgnorer BuildForProduction()
        {
            return new ChangesetIgnorer();
        }
        /// <summary>
        /// Loads every changeset in the repository into memory so later checks need no query.
        /// </summary>
        internal static ChangesetIgnorer BuildForDebugging(
            Codice.CM.Common.RepId repId, DateTime limitTimestamp, IGitRepoFindQuery findQuery)
        {
            Dictionary<long, Codice.CM.Common.ChangesetInfo> cachedChangesets = LoadChangesets(repId, findQuery);
            ChangesetIgnorer result = new ChangesetIgnorer();
            result.mChangesetsCache = cachedChangesets;
            result.mLimitTmestamp = limitTimestamp;
            return result;
        }
        internal bool IsIgnoredCset(long csetId)
        {
            if (mChangesetsCache == null)
                return false;
            Codice.CM.Common.ChangesetInfo changeset;
            // A changeset missing from the cache is not ignored.
            if (!mChangesetsCache.TryGetValue(csetId, out changeset))
                return false;
            // The stored UTC time is compared with the limit exactly as it was parsed from the
            // file.
            return changeset.UtcTimeStamp > mLimitTmestamp;
        }
        static Dictionary<long, Codice.CM.Common.ChangesetInfo> LoadChangesets(
            Codice.CM.Common.RepId repId, IGitRepoFindQuery findQuery)
        {
            Codice.CM.Common.Query q = new Codice.CM.Common.Query();
            q.ObjectType = Codice.CM.Common.EnumQueryObjectType.Changeset;
            Codice.CM.Common.Serialization.ChangesetExtendedInfoArray changesetsInfo =
                (Codice.CM.Common.Serialization.ChangesetExtendedInfoArray)
                    findQuery.ExecuteSimpleQuery(repId, q);
            Dictionary<long, Codice.CM.Common.ChangesetInfo> result =
                new Dictionary<long, Codice.CM.Common.ChangesetInfo>();
            foreach (Codice.CM.Common.ChangesetInfo cinfo in changesetsInfo.Data)
                result.Add(cinfo.ChangesetId, cinfo);
            return result;
        }
        Dictionary<long, Codice.CM.Common.ChangesetInfo> mChangesetsCache;
        DateTime mLimitTmestamp = System.DateTime.Now;
    }
    static Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("Git");
}
static class MainBranchChecker
{
    /// <summary>
    /// Compares the branch GUID with a fixed GUID; GetBranchReferenceName names the branch that
    /// matches it "master".
    /// </summary>
    internal static bool IsMainBranch(Codice.CM.Common.BranchInfo branch)
    {
        return mMainBranchGuid == branch.GUID;
    }
    static readonly Guid mMainBranchGuid = new Guid("{5fc2d7c8-05e1-4987-9dd9-74eaec7c27eb}");
}
static class MarkersRetriever
{
    /// <summary>
    /// Queries every marker in the repository, with no conditions, and casts each result to
    /// MarkerInfo.
    /// </summary>
    internal static List<Codice.CM.Common.MarkerInfo> GetMarkers(
        Codice.CM.Common.RepId repId,
        IGitRepoFindQuery findQuery)
    {
        Codice.CM.Common.Query q = new Codice.CM.Common.Query();
        q.ObjectType = Codice.CM.Common.EnumQueryObjectType.Marker;
        System.Collections.IList result = (System.Collections.IList) findQuery.ExecuteSimpleQuery(repId, q);
        return result.Cast<Codice.CM.Common.MarkerInfo>().ToList();
    }
}
static class PktRefBuilder
{
    /// <summary>
    /// Builds a PktRef without running any constructor and sets its public Id and Name fields
    /// through reflection.
    /// </summary>
    internal static LibGit2Sharp.PktRef CreatePktRef(
        LibGit2Sharp.ObjectId id, string name)
    {
        LibGit2Sharp.PktRef result = (LibGit2Sharp.PktRef)
            System.Runtime.Serialization.FormatterServices.GetUninitializedObject(
                typeof(LibGit2Sharp.PktRef));
        SetValueToField(result, "Id", id);
        SetValueToField(result, "Name", name);
        return result;
    }
    static void SetValueToField(LibGit2Sharp.PktRef reference, string name, object value)
    {
        // If PktRef has no public instance field with this exact name, GetField returns null and
        // SetValue throws.
        FieldInfo fieldInfo = typeof(LibGit2Sharp.PktRef).GetField(name,
            BindingFlags.Public | BindingFlags.Instance);
        fieldInfo.SetValue(reference, value);
    }
}
static class ReferenceNamesConverter
{
    internal static string GetBranchReferenceName(Codice.CM.Common.BranchInfo br)
    {
        if (MainBranchChecker.IsMainBranch(br))
            return "master";
        return FromFullBranchName(br.Name);
    }
    internal static string FromMarkerName(string markerName)
    {
        return Codice.Foreign.ForeignBranchConstants.EscapeCharacters(markerName);
    }
    /// <summary>
    /// Requires at least one "/", otherwise it throws a localized error. The first character is
    /// dropped and the remaining "/" become "-" before escaping; for example "/main/task1" becomes
    /// "main-task1".
    /// </summary>
    static string FromFullBranchName(string fullBranchName)
    {
        int index = fullBranchName.LastIndexOf('/');
        if (index == -1)
            throw new Exception(
                Codice.CM.Common.CommonTypesLocalization.GetString(
                    Codice.CM.Common.CommonTypesLocalization.Name.BisyncWrongBranchName));
        string reference = fullBranchName.Substring(1).Replace('/', '-');
        return Codice.Foreign.ForeignBranchConstants.EscapeCharacters(reference);
    }
}
}
