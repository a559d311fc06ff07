/*
 * Immutable reply holding a path and whether the request should be asked again.
 */
namespace Codice.Client.Commands
{
    public class OnExternalDataNeededResult
    {
        public readonly string Path;
        public readonly bool AskAgain;

        public OnExternalDataNeededResult(string path, bool askAgain)
        {
            Path = path;
            AskAgain = askAgain;
        }
    }
}
