/*
 * Static entry point that serves git clients over a raw stream pair or over HTTP. It hands
 * GitServer a lookup delegate that turns a request path into a new RepositoryProxy. Init,
 * InitStorageFolder and InitDiffOptions fill static state that every later request reads, so they
 * must run before serving. Each served call is registered with CallLog on the current thread and
 * ended with its elapsed tick count, whether or not it throws. CheckRepositoryPermissions
 * authenticates the user and asks the repositories service whether the named repository may be
 * accessed.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

using Codice.Client.BaseCommands.Sync;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.CM.Common;
using Codice.GitRepo.Config;
using Codice.LogWrapper;
using Codice.Utils;

using LibGit2Sharp;

using PlasticPipe.Server;

namespace Codice.GitRepo
{
    internal class Server
    {
        #region Initializations

        /// <summary>
        /// Stores the collaborators shared by all requests. Nothing checks that they were set, so a
        /// request served before Init works with null fields.
        /// </summary>
        internal static void Init(
            SEIDWorkingMode workingMode,
            ValidateUser.IValidate validateUser,
            IGitRepoRepositories repositories,
            IGitRepoFindQuery findQuery,
            IGitRepoCalculateChangesetWalk calculateChangesetWalk,
            RepositoryTranslator.IPlasticOperationsBuilder repositoryTranslatorOperationsBuilder)
        {
            mServerSEIDWorkingMode = workingMode;
            mValidateUser = validateUser;
            mRepositories = repositories;
            mFindQuery = findQuery;
            mCalculateChangesetWalk = calculateChangesetWalk;
            mRepositoryTranslatorOperationsBuilder = repositoryTranslatorOperationsBuilder;
        }

        public static void InitStorageFolder(string folder)
        {
            SyncStorageFolder.SetStorageFolder(folder);
        }

        public static void InitDiffOptions(long txtMatchingMaxSizeInBytes)
        {
            // mDiffOptions is one static instance passed by reference to every proxy, so this
            // setting reaches every proxy that holds it.
            mDiffOptions.TxtMatchingMaxAllowedSizeInBytes = txtMatchingMaxSizeInBytes;
        }
        #endregion

        #region Serve methods

        internal static void Serve(Stream readstream, Stream writestream, string clientAddress)
        {
            // Environment.TickCount counts milliseconds, and the difference taken in the finally
            // is reported to EndMethod as the call's duration.
            int tick = Environment.TickCount;

            PlasticMethodCall methodCall = CallLog.StartGitServerMethod(clientAddress, false);
            try
            {
                CallLog.RegisterMethodCallOnCurrentThread(methodCall);

                // GitServer calls LookupPlasticRepository back with the requested repository path.
                GitServer.Serve(readstream, writestream, LookupPlasticRepository);
            }
            finally
            {
                CallLog.UnregisterMethodCallFromCurrentThread();
                CallLog.EndMethod(methodCall, 0, 0, 0, 0, 0, (Environment.TickCount - tick), 0);
            }
        }

        // ServeRPC is the method that processes and answer HTTP connections.
        internal static void ServeRPC(Stream readstream, HttpListenerResponse response, string verb, string query, string host)
        {
            // Same bracketing as Serve, but with the HTTP flag set to true. Both streams are
            // wrapped in DebugStream, and GitServer sets the response content type through the
            // delegate.
            int tick = Environment.TickCount;

            PlasticMethodCall methodCall = CallLog.StartGitServerMethod(host, true);
            try
            {
                CallLog.RegisterMethodCallOnCurrentThread(methodCall);

                GitServer.ServeRPC(new DebugStream(readstream), new DebugStream(response.OutputStream), LookupPlasticRepository,
                    delegate(string ct)
                    {
                        response.ContentType = ct;
                    }, verb, query, host);
            }
            finally
            {
                CallLog.UnregisterMethodCallFromCurrentThread();
                CallLog.EndMethod(methodCall, 0, 0, 0, 0, 0, (Environment.TickCount - tick), 0);
            }
        }

        #endregion

        internal static RepositoryAccessResult CheckRepositoryPermissions(
            string repName, ValidateUser.User user)
        {
            SEID seid;

            try
            {
                // Only CmException becomes Unauthorized. Other exceptions propagate to the caller,
                // such as the one ValidateUser.Validate throws for a mode without user and
                // password.
                seid = ValidateUser.Validate(user, mServerSEIDWorkingMode, mValidateUser);
            }
            catch (CmException e)
            {
                mLog.InfoFormat(
                    "Error validating user '{0}' for GitServer. Error: {1}",
                    user.UserName, e.Message);
                mLog.DebugFormat(
                    "Stack trace:{0}{1}",
                    Environment.NewLine, e.StackTrace);
                return RepositoryAccessResult.Unauthorized;
            }

            return mRepositories.CheckRepositoryAccess(repName, seid);
        }

        internal static string GetRepositoryNameFromRequest(string path)
        {
            // Drops the first character of the path. Example: "/myrepo" gives "myrepo", while an
            // empty path makes Substring throw.
            return path.Substring(1);
        }

        static IRepositoryProxy LookupPlasticRepository(
            string path, GitServerMode mode, string host)
        {
            string repName = GetRepositoryNameFromRequest(path);
            // The export check runs before any repository data is read, so an unexported
            // repository is rejected even if it exists.
            if (!GitServerConf.GetConfiguration().IsExported(repName))
                throw new Exception(string.Format(
                    "Repository '{0}' was not exported", repName));

            RepositoryInfo repInfo = mRepositories.GetRepositoryInfo(repName);
            if (repInfo == null)
                throw new CmException("REP_NOT_FOUND", repName);

            HashAlgorithmType hashAlgorithmType =
                mRepositories.GetRepositoryHashAlgorithm(repInfo.Id);

            // A new proxy is built for each lookup, with a translator and each operations object
            // bound to this repository id. Only mDiffOptions, mFindQuery and
            // mCalculateChangesetWalk are shared across proxies.
            return new RepositoryProxy(
                repInfo,
                hashAlgorithmType,
                GitServerXlinkTranslator.Build(repInfo, mRepositoryTranslatorOperationsBuilder),
                mDiffOptions,
                mFindQuery,
                mCalculateChangesetWalk,
                new Codice.GitRepo.PlasticRepoImpl.PlasticRevisionTreeRetrieverOperations(repInfo.Id),
                new Codice.GitRepo.PlasticRepoImpl.DataUploaderOperations(repInfo.Id),
                new Codice.GitRepo.PlasticRepoImpl.TreeLoaderOperations(repInfo.Id),
                new Codice.GitRepo.PlasticRepoImpl.BranchReferenceMapperOperations(repInfo.Id),
                new Codice.GitRepo.PlasticRepoImpl.BranchHeadsUpdaterOperations(repInfo.Id),
                new Codice.GitRepo.PlasticRepoImpl.TagPullerOperations(repInfo.Id),
                new Codice.GitRepo.PlasticRepoImpl.GitChangesetPullerOperations(repInfo.Id));
        }

        // Workaround to be able to log both write and read streams on the same log
        class DebugStream : Stream
        {
            /// <summary>
            /// A pass-through stream that forwards each member to the wrapped stream and
            /// additionally logs data on Read and Write to the GitServer log.
            /// </summary>
            public DebugStream(Stream stream)
            {
                mStream = stream;
            }

            public override bool CanRead {
                get { return mStream.CanRead; }
            }

            public override bool CanSeek {
                get { return mStream.CanSeek; }
            }

            public override bool CanWrite {
                get { return mStream.CanWrite; }
            }

            public override long Length {
                get { return mStream.Length; }
            }

            public override long Position {
                get { return mStream.Position; }
                set { mStream.Position = value; }
            }

            public override void Flush()
            {
                mStream.Flush();
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                return mStream.Seek(offset, origin);
            }

            public override void SetLength(long value)
            {
                mStream.SetLength(value);
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int result = mStream.Read(buffer, offset, count);
                // Only the bytes actually read are decoded as UTF-8 and logged with an R: prefix,
                // so a zero-byte read logs just the prefix.
                mDebugStreamLog.DebugFormat("R:" + Encoding.UTF8.GetString(buffer, offset, result));
                return result;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                // A write is logged only when it starts at offset 0 and is under 100 bytes. A
                // 20-byte write is logged and a 64 KB chunk is not, but the data is written either
                // way.
                if (offset == 0 && count < 100)
                    mDebugStreamLog.DebugFormat("W:" + Encoding.UTF8.GetString(buffer, offset, count));
                mStream.Write(buffer, offset, count);
            }

            Stream mStream;
        }

        static SEIDWorkingMode mServerSEIDWorkingMode;
        static ValidateUser.IValidate mValidateUser;
        static IGitRepoRepositories mRepositories;
        static IGitRepoFindQuery mFindQuery;
        static IGitRepoCalculateChangesetWalk mCalculateChangesetWalk;
        static RepositoryTranslator.IPlasticOperationsBuilder mRepositoryTranslatorOperationsBuilder;
        /// <summary>
        /// Shared by every proxy and changed by InitDiffOptions.
        /// </summary>
        static DiffOptions mDiffOptions = new DiffOptions();

        static ILog mDebugStreamLog = LogManager.GetLogger("GitServer");
        static ILog mLog = LogManager.GetLogger("Git");
    }
}
