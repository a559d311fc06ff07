/*
 * Sets up the external-parser runner for a jar in the application directory, launched with "-jar".
 * GetCmd picks the JVM: the runner info's VirtualMachine when set, otherwise the bare java
 * executable name. Initialize checks three things in order: that the jar exists, that the version
 * check does not call the JVM too old, and then the base initialization. A process error from the
 * base step is reported as a missing JVM.
 */
using System.IO;
using Codice.Utils;

namespace Codice.CM.SemanticMerge
{
    public class JParserRunner : ExternalParserRunner
    {
        public JParserRunner(string jar)
        {
            // Holds only the file name, which is joined with the application path.
            mJavaArchiveName = jar;
        }

        protected override string GetCmd(ParserRunnerInfo runnerInfo)
        {
            if (runnerInfo == null || string.IsNullOrEmpty(runnerInfo.VirtualMachine))
            {
                // A bare name leaves the process search path to find the executable.
                return PlatformIdentifier.IsWindows() ? "java.exe" : "java";
            }

            return runnerInfo.VirtualMachine;
        }

        protected override string GetParserCmd(ParserRunnerInfo runnerInfo)
        {
            string pathToJar = GetJavaParserJarPath();
            // The path is quoted so that spaces in the application path stay in one argument.
            return string.Format("-jar \"{0}\"", pathToJar);
        }

        protected override ExecutionResult Initialize(ParserRunnerInfo runnerInfo)
        {
            string pathToJar = GetJavaParserJarPath();

            if (!File.Exists(pathToJar))
            {
                return GetParserNotFoundResult(mJavaArchiveName);
            }

            // The command that GetCmd picks is the one that gets version-checked.
            if (!IsSupportedVersion(GetCmd(runnerInfo)))
            {
                return GetIncorrectJavaVersionResult();
            }

            ExecutionResult result = base.Initialize(runnerInfo);

            // Any ProcessError from the base step is reported with the JVM-not-found message
            // instead of its own.
            if (result.Result == ExecutionResult.ResultType.ProcessError)
            {
                return GetJvmNotFoundErrorResult();
            }

            return result;
        }

        private string GetJavaParserJarPath()
        {
            return Path.Combine(GetJavaParserDirectoryPath(), mJavaArchiveName);
        }

        private static string GetJavaParserDirectoryPath()
        {
            return ApplicationLocation.GetAppPath();
        }

        private static bool IsSupportedVersion(string jvmPath)
        {
            JavaVersionChecker.VersionCheckResult result = JavaVersionChecker.Supports(jvmPath, MINIMUM_JVM_VERSION);
            // Only a definite No fails. ProcessError, when the JVM could not run or did not exit
            // in time, passes, and the base initialization then meets the failure.
            return result != JavaVersionChecker.VersionCheckResult.No;
        }

        private static ExecutionResult GetParserNotFoundResult(string javaArchiveName)
        {
            return new ExecutionResult()
            {
                Result = ExecutionResult.ResultType.ProcessError,
                ErrorMessage = GetParserNotFoundError(javaArchiveName)
            };
        }

        private static string GetParserNotFoundError(string javaArchiveName)
        {
            return string.Format(
                PARSER_NOT_FOUND_ERROR,
                javaArchiveName, GetJavaParserDirectoryPath());
        }

        private static ExecutionResult GetIncorrectJavaVersionResult()
        {
            return new ExecutionResult()
            {
                Result = ExecutionResult.ResultType.ExecutionError,
                ErrorMessage = INCORRECT_JAVA_VERSION_ERROR
            };
        }

        private static ExecutionResult GetJvmNotFoundErrorResult()
        {
            return new ExecutionResult()
            {
                Result = ExecutionResult.ResultType.ProcessError,
                ErrorMessage = JVM_NOT_FOUND_ERROR
            };
        }

        private string mJavaArchiveName;

        /// <summary>
        /// Compared with the number JavaVersionParser extracts; e.g. "1.8.0_201" gives 8.
        /// </summary>
        private const int MINIMUM_JVM_VERSION = 8;
        /// <summary>
        /// {0} is the jar name and {1} the directory searched.
        /// </summary>
        private const string PARSER_NOT_FOUND_ERROR =
            "{0} couldn't be found in '{1}'.";

        public const string JVM_NOT_FOUND_ERROR =
            "The Java virtual machine couldn't be found. " +
            "\nPlease check that a JVM version 8 or higher is installed and the location exists in the system path environment variable. " +
            "You can use the -vm command line argument in the semanticmergetool.conf file if you prefer to specify a JVM of your choice explicitly.";
        private const string INCORRECT_JAVA_VERSION_ERROR =
            "A higher JVM version is required. Please install JVM version 8 or higher and add it to the path environment variable:" +
            " https://www.java.com/es/download/";
    }
}
