using System.IO;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    /// <summary>
    /// The extension of a node name, dot included (".txt"), or empty when it has none. Case is
    /// kept; each caller chooses how to compare.
    /// </summary>
    internal static class ExtensionProvider
    {
        internal static string GetExtension(string name)
        {
            if (string.IsNullOrEmpty(name))
                return string.Empty;

            return Path.GetExtension(name);
        }
    }
}
