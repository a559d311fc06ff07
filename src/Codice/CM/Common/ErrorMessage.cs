/*
 * Holds a path with an error message string; UpdatePath can replace the path later, while the
 * message never changes.
 */
namespace Codice.CM.Common
{
    public class ErrorMessage
    {
        public string Path { get { return mPath; } }
        public string Error { get { return mError; } }

        public ErrorMessage(string path, string error)
        {
            mPath = path;
            mError = error;
        }

        public void UpdatePath(string path)
        {
            mPath = path;
        }
        string mPath;
        string mError;
    }
}
