/*
 * Holds a submodule's path and URL as plain public fields.
 */
using System.IO;
using Codice.LogWrapper;

namespace Codice.Foreign.Git.Submodules
{
    public class Submodule
    {
        public string Path;
        public string Url;
    }
}
