
namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// Provides methods to search for the executable path and arguments for plug processes.
    /// </summary>
    public static class PlugProcessCommand
    {
        /// <summary>
        /// Retrieves the file name (executable path) required to run a plug process.
        /// </summary>
        /// <param name="command">The command string containing the executable and its arguments.</param>
        /// <param name="devopsPath">The base directory path where devops plugs are stored.</param>
        /// <returns>
        /// The file name (executable path) that should be used to start the plug process.
        /// </returns>
        public static string GetFileName(string devopsPath, string command)
        {
            // The executable part of the command may use a built-in variable, which is resolved
            // against devopsPath.
            return BuiltInVar.GetBuiltInExecPath(
                devopsPath,
                ParseCommand.GetFileName(command));
        }

        /// <summary>
        /// Parses the command line arguments for a plug process, combining user-specified arguments
        /// with required connection parameters and plug-specific settings.
        /// </summary>
        /// <param name="command">The command string containing the executable and initial arguments.</param>
        /// <param name="name">The name of the plug instance to be configured.</param>
        /// <param name="apiKey">The API key required for plug authentication.</param>
        /// <param name="websocketServer">The WebSocket server address for plug communication.</param>
        /// <returns>A string containing the complete command line arguments for the plug process.</returns>
        public static string GetArguments(
            string devopsPath,
            string command,
            string name,
            string apiKey,
            string websocketServer)
        {
            string arguments = ParseCommand.GetArguments(command);
            // A space is added only when the definition has its own arguments. Example: "plug.exe
            // --v" becomes "--v --server ws --name "n" --apikey "k"".
            if (arguments != string.Empty)
            {
                arguments += " ";
            }

            // The name and the API key are quoted. The server address is not.
            arguments += string.Format(
                "--server {0} --name \"{1}\" --apikey \"{2}\"",
                websocketServer, name, apiKey);

            string exec = ParseCommand.GetFileName(command);
            // Only built-in executables get --basepath, set to the directory of their resolved
            // path.
            if (!BuiltInVar.IsBuiltInPath(exec))
                return arguments;

            arguments += " --basepath \"" + System.IO.Path.GetDirectoryName(
                BuiltInVar.Replace(devopsPath, exec)) + "\"";

            return arguments;
        }
    }
}
