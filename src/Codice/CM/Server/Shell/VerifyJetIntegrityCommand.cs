/*
 * Runs the verify-jet-integrity shell command, which checks the Jet file backend's memory-mapped
 * and locked-storage files for one repository, one organization or every organization on the
 * server. Each problem found is printed to the command channel and also appended to a report file.
 * Run parses the arguments, checks that the report's directory exists, takes the integrity checker
 * from the Fs datalayer, and dispatches by mode inside a using block that owns the progress
 * listener. Server mode calls VerifyOrganization for each organization, and that walks the
 * repositories only when the organization-level files all passed.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.WatchDog;

using DatalayerFs;
using DatalayerFs.Cloud;

namespace Codice.CM.Server.Shell
{
    internal static class VerifyJetIntegrityCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter channelPrinter = new ProcessChannelPrinter(
                line.Id, line.Command, channel);
            bool bIsOk = true;

            try
            {
                // A null result covers an empty line, a wrong word count and an unparsable
                // repository id; an organization id that is not a number instead throws from
                // uint.Parse and ends in the catch block.
                Arguments arguments = Arguments.Parse(line.ExtraInfo);
                if (arguments == null)
                {
                    bIsOk = false;

                    channelPrinter.Print(Arguments.USAGE);
                    return;
                }

                // A relative report path resolves against the process's current directory. Only
                // the directory is checked here; the file itself is created later, by the
                // listener, when the first problem is reported.
                string fileReportPath = Path.GetFullPath(arguments.ReportFile);
                string reportDirectory = Path.GetDirectoryName(fileReportPath);
                // GetDirectoryName returns null for a root path, which is why the message falls
                // back to "<null>".
                if (string.IsNullOrEmpty(reportDirectory) || !Directory.Exists(reportDirectory))
                {
                    bIsOk = false;

                    channelPrinter.Print(
                        "Error: Path does not exist: " + (reportDirectory ?? "<null>"));
                    return;
                }

                FsDatalayer fsLayer = Datalayer.Fs();
                if (fsLayer == null)
                {
                    bIsOk = false;

                    channelPrinter.Print("Catastrophic: No Jet backend");
                    return;
                }

                VerifyJetFileIntegrity checkDatalayerIntegrity = fsLayer.GetVerifyJetFileIntegrity();

                // The using block disposes the listener, which closes the report writer even when
                // a check throws.
                using (var progressListener = new ShellVerifyJetIntegrityProgress(
                           arguments.ExecutionMode,
                           fileReportPath,
                           channelPrinter))
                {
                    switch (arguments.ExecutionMode)
                    {
                        case Arguments.Mode.RepositoryServer:
                            VerifyRepositoryServer(checkDatalayerIntegrity, progressListener);
                            break;
                        case Arguments.Mode.Organization:
                            VerifyOrganization(
                                arguments.OrganizationId,
                                checkDatalayerIntegrity,
                                progressListener);
                            break;
                        // Mode.Repository is the only value left for this branch.
                        default:
                            VerifyRepository(
                                arguments.OrganizationId,
                                arguments.RepositoryId,
                                checkDatalayerIntegrity,
                                progressListener);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                bIsOk = false;

                channelPrinter.Print("Error: " + ex.Message);
            }
            finally
            {
                channelPrinter.WriteCommandResult(bIsOk ? 0 : 1);
            }
        }

        static void VerifyRepositoryServer(
            VerifyJetFileIntegrity verifyIntegrity,
            ShellVerifyJetIntegrityProgress progressListener)
        {
            // When organizations are not configured, the server is treated as a single
            // organization with id 0.
            var organizations = Codice.CM.Server.Organizations.GetIfConfigured();
            var organizationIdList = organizations != null
                ? organizations.GetAllOrganizationIds()
                : new System.Collections.Generic.List<uint> { 0 };

            for (int i = 0; i < organizationIdList.Count; i++)
            {
                uint orgId = organizationIdList[i];
                // The position is 1-based, so the first of three organizations prints "(1/3)".
                progressListener.NotifyOrganizationStarted(
                    orgId, i + 1, organizationIdList.Count);

                VerifyOrganization(orgId, verifyIntegrity, progressListener);
            }
        }

        static void VerifyOrganization(
            uint orgId,
            VerifyJetFileIntegrity verifyIntegrity,
            ShellVerifyJetIntegrityProgress progressListener)
        {
            var checkMemMapIntegrityList =
                verifyIntegrity.GetRepositoriesMemoryMappedFiles(orgId);

            bool bIsIntegrityCorrect = true;

            foreach (var checkMemMapIntegrity in checkMemMapIntegrityList)
            {
                // The check is called before the && so that every file is checked even after one
                // has failed; writing bIsIntegrityCorrect first would short-circuit and skip the
                // remaining checks.
                bIsIntegrityCorrect = checkMemMapIntegrity.CheckIntegrity(
                    checkMemMapIntegrity, progressListener) && bIsIntegrityCorrect;
            }

            var fileIntegrityList =
                verifyIntegrity.GetRepositoriesLockedStorageFiles(orgId);

            foreach (var fileIntegrity in fileIntegrityList)
            {
                bIsIntegrityCorrect = fileIntegrity.CheckIntegrity(
                    fileIntegrity, progressListener) && bIsIntegrityCorrect;
            }

            // When any organization-wide file fails, the repositories of this organization are not
            // examined; the failures themselves have already reached the listener.
            if (!bIsIntegrityCorrect)
                return;

            var repIdList = RepositoryQueryFactory.Get().GetRepIdList(orgId, null);

            for (int i = 0; i < repIdList.Count; i++)
            {
                var repId = repIdList[i];
                progressListener.NotifyRepositoryStarted(
                    orgId, repId, i + 1, repIdList.Count);

                VerifyRepository(orgId, repId, verifyIntegrity, progressListener);
            }
        }

        /// <summary>
        /// The CheckIntegrity results are ignored here; problems reach the user only through the
        /// listener. Locked-storage files are checked before memory-mapped ones, which is the
        /// reverse of the order used in VerifyOrganization.
        /// </summary>
        static void VerifyRepository(
            uint orgId,
            RepId repId,
            VerifyJetFileIntegrity verifyIntegrity,
            ShellVerifyJetIntegrityProgress progressListener)
        {
            var fileIntegrityList = verifyIntegrity.GetRepositoryLockedStorageFiles(
                orgId, repId);

            foreach (var fileIntegrity in fileIntegrityList)
            {
                fileIntegrity.CheckIntegrity(fileIntegrity, progressListener);
            }

            var checkMemMapIntegrityList =
                verifyIntegrity.GetRepositoryMemoryMappedFiles(orgId, repId);

            foreach (var checkMemMapIntegrity in checkMemMapIntegrityList)
            {
                checkMemMapIntegrity.CheckIntegrity(checkMemMapIntegrity, progressListener);
            }
        }

        /// <summary>
        /// Receives problem notifications from the checks. On each one it opens the report writer
        /// if needed, writes a semicolon-separated line, and prints the same line to the channel
        /// with the mode's indent in front.
        /// </summary>
        class ShellVerifyJetIntegrityProgress : IVerifyJetIntegrityProgress, IDisposable
        {
            /// <summary>
            /// Stays null until the first problem is reported, so a run that finds nothing never
            /// creates or touches the report file.
            /// </summary>
            StreamWriter mWriter;

            readonly string mFilePath;
            readonly ProcessChannelPrinter mPrinter;

            readonly string mFileReportIndent;
            readonly string mRepositoryReportIndent;

            /// <summary>
            /// In server mode, organization lines have no indent, repository lines one space and
            /// problem lines two spaces, so the output nests. In organization mode only problem
            /// lines are indented, by one space; in repository mode nothing is indented.
            /// </summary>
            internal ShellVerifyJetIntegrityProgress(
                Arguments.Mode executionMode, string filePath, ProcessChannelPrinter printer)
            {
                (mFileReportIndent, mRepositoryReportIndent) = executionMode switch
                {
                    Arguments.Mode.Repository               => (string.Empty, string.Empty),
                    Arguments.Mode.Organization             => (" ", string.Empty),
                    Arguments.Mode.RepositoryServer         => ("  ", " "),
                    _ => throw new ArgumentOutOfRangeException(nameof(executionMode)),
                };

                mFilePath = filePath;
                mPrinter = printer;
            }

            public void Dispose()
            {
                mWriter?.Dispose();
                // Cleared so that a second Dispose does nothing more.
                mWriter = null;
            }

            internal void NotifyOrganizationStarted(uint orgId, int current, int total)
            {
                mPrinter.Print(
                    $"Examining organization {orgId} ({current}/{total})");
            }

            internal void NotifyRepositoryStarted(
                uint orgId, RepId repId, int current, int total)
            {
                mPrinter.Print(
                    $"{mRepositoryReportIndent}Examining repository " +
                    $"{orgId}/{repId} ({current}/{total})");
            }

            void IVerifyJetIntegrityProgress.NotifyMemoryMappedZeroedStruct(
                string filePath, long offset)
            {
                // The true argument opens the file in append mode, so running the command twice
                // with the same report file keeps the lines from both runs.
                if (mWriter == null)
                    mWriter = new StreamWriter(mFilePath, true);

                string msg = $"ZeroedStruct;{filePath};{offset}";

                mWriter.WriteLine(msg);
                mPrinter.Print(mFileReportIndent + msg);
            }

            void IVerifyJetIntegrityProgress.NotifyMemoryMappedFileError(
                string filePath, string errorMessage)
            {
                if (mWriter == null)
                    mWriter = new StreamWriter(mFilePath, true);

                string msg = "MemoryMappedFileError;" + filePath + ";" + errorMessage;

                mWriter.WriteLine(msg);
                mPrinter.Print(mFileReportIndent + msg);
            }

            void IVerifyJetIntegrityProgress.NotifyMemoryMappedStructMissingStringOffset(
                string rowBasedFilePath, long structOffset,
                string stringBasedFilePath, long stringOffset)
            {
                if (mWriter == null)
                    mWriter = new StreamWriter(mFilePath, true);

                // The fields are the row-based file, the struct's offset, the string-based file
                // and the missing string offset, in that order.
                string msg = $"MissingStringOffset;{rowBasedFilePath};" +
                             $"{structOffset};{stringBasedFilePath};{stringOffset}";

                mWriter.WriteLine(msg);
                mPrinter.Print(mFileReportIndent + msg);
            }

            void IVerifyJetIntegrityProgress.NotifyLockedStorageMalformedRow(
                string filePath, long offset, string errorMessage)
            {
                if (mWriter == null)
                    mWriter = new StreamWriter(mFilePath, true);

                string msg = $"MalformedRow;{filePath};{offset};{errorMessage}";

                mWriter.WriteLine(msg);
                mPrinter.Print(mFileReportIndent + msg);
            }

            void IVerifyJetIntegrityProgress.NotifyLockedStorageFileError(
                string filePath, string errorMessage)
            {
                if (mWriter == null)
                    mWriter = new StreamWriter(mFilePath, true);

                string msg = "LockedFileError;" + filePath + ";" + errorMessage;

                mWriter.WriteLine(msg);
                mPrinter.Print(mFileReportIndent + msg);
            }
        }

        class Arguments
        {
            internal const string USAGE =
                "verify-jet-integrity [<organization_id> [repository_id]] <report_file>";

            internal uint OrganizationId { get; private init; }
            internal RepId RepositoryId { get; private init; }
            internal string ReportFile { get; private init; }
            internal Mode ExecutionMode { get; private init; }

            internal enum Mode
            {
                Repository,
                Organization,
                RepositoryServer,
            }

            internal static Arguments Parse(string line)
            {
                if (string.IsNullOrEmpty(line))
                    return null;

                string[] args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

                // One word is the report file alone and selects server mode; two are an
                // organization id and the report file; three add a repository id in the middle.
                // The report file is always the last word.
                if (args.Length < 1 || args.Length > 3)
                    return null;

                if (args.Length == 1)
                    return new Arguments
                    {
                        OrganizationId = 0,
                        RepositoryId = RepId.Invalid,
                        ReportFile = args[0],
                        ExecutionMode = Mode.RepositoryServer,
                    };

                // uint.Parse throws on a non-numeric id, so that case prints "Error: ..." from
                // Run's catch block instead of the usage text.
                if (args.Length == 2)
                    return new Arguments
                    {
                        OrganizationId = uint.Parse(args[0]),
                        RepositoryId = RepId.Invalid,
                        ReportFile = args[1],
                        ExecutionMode = Mode.Organization,
                    };

                // An unparsable repository id returns null and so prints the usage text.
                if (!RepIdParser.TryParse(args[1], out RepId repId))
                    return null;

                return new Arguments
                {
                    OrganizationId = uint.Parse(args[0]),
                    RepositoryId = repId,
                    ReportFile = args[2],
                    ExecutionMode = Mode.Repository,
                };
            }
        }
    }
}
