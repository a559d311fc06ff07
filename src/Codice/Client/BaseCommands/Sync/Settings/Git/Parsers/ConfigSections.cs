/*
 * Sections recognized by the Git sync settings parser, with Unknown as the default.
 */
namespace Codice.Client.BaseCommands.Sync.Settings.Git.Parsers
{
    enum ConfigSections
    {
        Unknown,
        EmailMapping,
        Submodules
    }
}
