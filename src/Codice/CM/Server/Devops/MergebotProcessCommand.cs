/*
 * Builds the executable path and the command-line arguments for running a mergebot as its own
 * process from its configured command string. GetArguments adds connection, name and API key
 * options after the command's own arguments, plus a base path for built-in executables.
 */
using System.IO;

namespace Codice.CM.Server.Devops
{
    public static class MergebotProcessCommand
    {
        public static string GetFileName(
            string devopsPath, string command)
        {
            return BuiltInVar.GetBuiltInExecPath(
                devopsPath,
                ParseCommand.GetFileName(command));
        }

        public static string GetArguments(
            string devopsPath,
            string command,
            string name,
            string apiKey,
            string websocketServer,
            string apiServer)
        {
            string arguments = ParseCommand.GetArguments(command);

            if (arguments != string.Empty)
                arguments += " ";

            // Example: command arguments "-v" become -v --websocket W --restapi R --name "N"
            // --apikey "K". With no arguments, the result starts at --websocket.
            arguments += string.Format("--websocket {0} --restapi {1} --name \"{2}\" --apikey \"{3}\"",
                websocketServer, apiServer, name, apiKey);

            string builtInFileNamePath = ParseCommand.GetFileName(command);

            if (!BuiltInVar.IsBuiltInPath(builtInFileNamePath))
                return arguments;

            // The base path is the folder of the executable after BuiltInVar.Replace has
            // substituted the devops path.
            arguments += " --basepath \"" + Path.GetDirectoryName(BuiltInVar.Replace(devopsPath, builtInFileNamePath)) + "\"";

            return arguments;
        }
    }
}
