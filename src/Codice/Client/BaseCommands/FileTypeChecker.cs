/*
 * Decides whether a file is binary or text. Each constructor builds a pattern matcher and loads,
 * in order, a workspace filetypes.conf, the install-location filetypes.conf (created with a header
 * if absent), and a global configuration file resolved for the workspace or repository. A query
 * first asks those patterns and then a built-in table of well-known names and extensions. Only if
 * both give Unknown does it read the file's content through FileTypePredictor. An Unknown type
 * with no content to read counts as binary.
 */
using System;
using System.IO;
using System.Text;

using Codice.Client.Common;
using Codice.Client.BaseCommands.Config;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Matcher;
using Codice.Utils;
using Codice.Utils.Buffers;

using L10N = Codice.Client.BaseCommands.BaseCommandsLocalization;

namespace Codice.Client.BaseCommands
{
    public class FileTypeChecker : IFileTypeChecker
    {
        public const string FILE_TYPES_NAME = "filetypes.conf";

        /// <summary>
        /// With no workspace, only the install-location file is loaded, because both the workspace
        /// path and the global path stay null.
        /// </summary>
        public FileTypeChecker(bool bAllowDownloadGlobalConfigFromServer)
            : this(GlobalConfig.Instance, null, bAllowDownloadGlobalConfigFromServer)
        {
        }

        public FileTypeChecker(
            IGlobalConfig globalConfig,
            WorkspaceInfo wkInfo,
            bool bAllowDownloadGlobalConfigFromServer)
        {
            mPathValueMatcher = new PathValueMatcher<FileType>(Parser);

            string wkConfigFilePath = null;
            string globalConfigFilePath = null;
            if (wkInfo != null)
            {
                wkConfigFilePath =
                    WorkspaceFilter.GetWorkspaceConfigurationFile(
                        wkInfo.ClientPath, FILE_TYPES_NAME);

                // The global file is resolved only when a workspace is given; a null globalConfig
                // skips it.
                if (globalConfig != null)
                    globalConfigFilePath = globalConfig.GetGlobalConfigFileNameForWorkspace(
                        wkInfo,
                        "workspacetree",
                        FILE_TYPES_NAME,
                        bAllowDownloadGlobalConfigFromServer);
            }

            Initialize(mPathValueMatcher, wkConfigFilePath, globalConfigFilePath);
        }

        public FileTypeChecker(
            IGlobalConfig globalConfig,
            RepositorySpec repSpec,
            string wkConfigFilePath,
            bool bAllowDownloadGlobalConfigFromServer)
        {
            mPathValueMatcher = new PathValueMatcher<FileType>(Parser);

            // globalConfig is dereferenced here, so this overload requires it to be non-null.
            string globalConfigFilePath = globalConfig.GetGlobalConfigFileNameForRepository(
                repSpec,
                "workspacetree",
                FILE_TYPES_NAME,
                bAllowDownloadGlobalConfigFromServer);

            Initialize(mPathValueMatcher, wkConfigFilePath, globalConfigFilePath);
        }

        public bool IsBinary(string fullPath)
        {
            return IsBinary(fullPath, true);
        }

        public bool IsBinary(string fullPath, bool bUseFileTypePredictor)
        {
            // The finally block records elapsed ticks even when the lookup throws.
            int startTime = System.Environment.TickCount;

            try
            {
                string fileName = Path.GetFileName(fullPath);
                return IsBinary(
                    fullPath,
                    fileName,
                    Path.GetExtension(fileName),
                    bUseFileTypePredictor,
                    fullPath);
            }
            finally
            {
                StatTimer.UpdateTimer(StatTimer.KnownTimers.timerIsBinaryPath, startTime);
            }
        }

        public bool IsBinary(
            string fullPath,
            string fileName,
            string ext,
            bool bUseFileTypePredictor)
        {
            return IsBinary(fullPath, fileName, ext, bUseFileTypePredictor, fullPath);
        }

        public bool IsBinary(
            string fullPath,
            string fileName,
            string ext,
            string contentPath)
        {
            return IsBinary(fullPath, fileName, ext, true, contentPath);
        }

        /// <summary>
        /// A configured or well-known type wins; for example, a path whose pattern says text
        /// returns false without opening the file.
        /// </summary>
        public bool IsBinary(
            string fullPath,
            string fileName,
            string ext,
            bool bUseFileTypePredictor,
            string contentPath)
        {
            FileType matchedType = GetMatchedType(fullPath, fileName, ext);

            if (matchedType != FileType.Unknown)
                return matchedType == FileType.Binary;

            // An undetermined type is treated as binary when the predictor is turned off or when
            // there is no content path to read.
            if (!bUseFileTypePredictor ||
                String.IsNullOrEmpty(contentPath))
                return true;

            return FileTypePredictor.IsBinary(contentPath);
        }

        public FileType GetMatchedType(
            string fullPath,
            string fileName,
            string ext)
        {
            // A configured pattern is preferred. Only when none applies, or it yields Unknown,
            // does the well-known table decide, and that table may itself return Unknown.
            if (mPathValueMatcher.TryMatchValue(fullPath, fileName, ext, out FileType matchedType)
                && matchedType != FileType.Unknown)
                return matchedType;

            return WellKnownFileTypes.GetFileType(fileName, ext);
        }

        static void Initialize(
            PathValueMatcher<FileType> pathValueMatcher,
            string wkConfigFilePath,
            string globalConfigFilePath)
        {
            // Files load in the order workspace, install, global. The install file is attempted
            // every time, while the other two are skipped when their path is null or empty.
            if (!String.IsNullOrEmpty(wkConfigFilePath))
                LoadConfigurationFile(pathValueMatcher, wkConfigFilePath);

            LoadUserConfiguration(pathValueMatcher);

            if (String.IsNullOrEmpty(globalConfigFilePath))
                return;

            LoadConfigurationFile(pathValueMatcher, globalConfigFilePath);
        }

        static void LoadUserConfiguration(PathValueMatcher<FileType> pathValueMatcher)
        {
            string fileFileTypes = WorkspaceFilter.GetInstallConfigurationFile(
                FILE_TYPES_NAME);

            // The install-location file is made to exist before loading, so after construction
            // users find at least a file holding the localized header.
            CreateFileIfNotExist(fileFileTypes);

            LoadConfigurationFile(pathValueMatcher, fileFileTypes);
        }

        static void LoadConfigurationFile(
            PathValueMatcher<FileType> pathValueMatcher, string configFilePath)
        {
            // A missing file is skipped silently instead of raising.
            if (!File.Exists(configFilePath))
                return;

            pathValueMatcher.LoadPatternsFile(configFilePath);
        }

        static void CreateFileIfNotExist(string file)
        {
            if (File.Exists(file))
                return;

            StreamWriter fileFileTypes = null;
            try
            {
                string header = L10N.GetString(L10N.Name.FileTypesFileHeader);
                fileFileTypes = File.CreateText(file);
                fileFileTypes.WriteLine(header);
            }
            finally
            {
                // Close runs in finally, so the handle is released even if writing the header
                // throws; if CreateText itself fails, nothing is open.
                if (fileFileTypes != null)
                    fileFileTypes.Close();
            }
        }

        readonly PathValueMatcher<FileType> mPathValueMatcher;

        internal static readonly PathValueColonLineParser<FileType> Parser =
            new PathValueColonLineParser<FileType>(new FileTypeParser());
    }

    public class FileTypeParser : ITryParsePathValue<FileType>
    {
        bool ITryParsePathValue<FileType>.TryParse(
            ReadOnlySpan<char> valueSpan, out FileType value)
        {
            // Values match case-insensitively: "bin" or "BINARY" give Binary, and "txt" or "Text"
            // give Text.
            if (valueSpan.Equals(BIN_TYPE, StringComparison.OrdinalIgnoreCase) ||
                valueSpan.Equals(BIN_TYPE_LONG, StringComparison.OrdinalIgnoreCase))
            {
                value = FileType.Binary;
                return true;
            }

            if (valueSpan.Equals(TEXT_TYPE, StringComparison.OrdinalIgnoreCase) ||
                valueSpan.Equals(TEXT_TYPE_LONG, StringComparison.OrdinalIgnoreCase))
            {
                value = FileType.Text;
                return true;
            }

            // Any other word is rejected, leaving Unknown in the out value.
            value = FileType.Unknown;
            return false;
        }

        const string TEXT_TYPE = "txt";
        const string TEXT_TYPE_LONG = "text";
        const string BIN_TYPE = "bin";
        const string BIN_TYPE_LONG = "binary";
    }

    internal static class FileTypePredictor
    {
        internal static bool IsBinary(string filePath)
        {
            int startTime = System.Environment.TickCount;
            // An 8192-byte pooled buffer is used for sniffing the content, and it is returned in
            // finally whatever the outcome.
            byte[] buffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(8192);
            try
            {
                // FileShare.ReadWrite lets the file be read while another process has it open for
                // writing.
                using (var fileStream = File.Open(
                           filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return BinaryStreamDetector.IsBinary(fileStream, buffer);
                }
            }
            catch
            {
                // Any failure to open or read, such as a locked or deleted file, makes the file
                // count as binary.
                return true;
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerIsBinaryTypePredictor, startTime);
            }
        }
    }
}
